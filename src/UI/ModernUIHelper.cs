/*
 * Declares two small UI support types. ToastPriority runs Info, Normal, Warning, Error in
 * ascending order (0 to 3), so priorities can be compared by number. ThemeAwareStatusColors groups
 * three status colors for one theme and sits in the Services namespace, even though it is declared
 * next to the UI enum.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ixteVia.UI
{
    /// <summary>
    /// Priority levels for toast notifications
    /// </summary>
    public enum ToastPriority
    {
        /// <summary>
        /// Information messages - lowest priority, first to be dismissed
        /// </summary>
        Info,
        
        /// <summary>
        /// Normal messages - medium priority
        /// </summary>
        Normal,
        
        /// <summary>
        /// Warning messages - high priority, requires attention
        /// </summary>
        Warning,
        
        /// <summary>
        /// Error messages - highest priority, last to be dismissed, most important information
        /// </summary>
        Error
    }
}

namespace ixteVia.Services
{
    /// <summary>
    /// Theme-aware color values for device status display (IMPORTANT state colors)
    /// Used for device connection states, ping results, and other critical status indicators
    /// </summary>
    public struct ThemeAwareStatusColors
    {
        /// <summary>
        /// The three fields are public and mutable. A default instance has every field set to
        /// default(Color), so all three should be assigned before use.
        /// </summary>
        public Color visible;  // Color for replying/connected/reachable devices
        public Color hidden;   // Color for hidden devices  
        public Color error;    // Color for non-replying/unreachable/error states
    }

}
