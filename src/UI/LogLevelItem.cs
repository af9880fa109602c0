/*
 * Holds one log level with its display label for lists.
 */
namespace ixteVia.UI
{
    internal class LogLevelItem { 
        public Models.LogLevel Value { get; set; }
        /// <summary>
        /// Starts empty, so it is never null unless assigned null.
        /// </summary>
        public string Text { get; set; } = "";
    }
}
