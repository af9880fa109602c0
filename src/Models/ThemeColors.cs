/*
 * Defines a changeable set of eleven named colours and two properties that build fresh light and
 * dark presets. Nothing here applies the colours, so whoever reads a ThemeColors instance decides
 * which controls get which value.
 */
namespace ixteVia.Models
{
    /// <summary>
    /// A plain property bag. An instance made with new ThemeColors() and not filled in leaves every
    /// property at default(Color), which is Color.Empty with alpha 0.
    /// </summary>
    public class ThemeColors
    {
        public System.Drawing.Color BackgroundColor { get; set; }
        public System.Drawing.Color ForegroundColor { get; set; }
        public System.Drawing.Color PanelColor { get; set; }
        public System.Drawing.Color AccentColor { get; set; }
        public System.Drawing.Color AccentLightColor { get; set; }
        public System.Drawing.Color AccentDarkColor { get; set; }
        public System.Drawing.Color MutedColor { get; set; }
        public System.Drawing.Color ErrorColor { get; set; }
        public System.Drawing.Color SuccessColor { get; set; }
        public System.Drawing.Color WarningColor { get; set; }
        public System.Drawing.Color LinkColor { get; set; }

        /// <summary>
        /// Each access builds a new instance, so a caller that changes a property never alters the
        /// preset others get. The three-argument FromArgb makes every colour fully opaque (alpha
        /// 255).
        /// </summary>
        public static ThemeColors DefaultLight => new ThemeColors
        {
            BackgroundColor = System.Drawing.Color.FromArgb(245, 245, 245),
            ForegroundColor = System.Drawing.Color.FromArgb(45, 45, 45),
            PanelColor = System.Drawing.Color.FromArgb(235, 235, 235),
            AccentColor = System.Drawing.Color.FromArgb(0, 122, 204),
            AccentLightColor = System.Drawing.Color.FromArgb(40, 145, 215),
            AccentDarkColor = System.Drawing.Color.FromArgb(0, 95, 161),
            MutedColor = System.Drawing.Color.FromArgb(117, 117, 117),
            ErrorColor = System.Drawing.Color.FromArgb(210, 50, 45),
            SuccessColor = System.Drawing.Color.FromArgb(51, 153, 51),
            WarningColor = System.Drawing.Color.FromArgb(255, 153, 0),
            LinkColor = System.Drawing.Color.FromArgb(0, 122, 204)
        };

        /// <summary>
        /// AccentLightColor and AccentDarkColor are AccentColor shifted by 20 on each channel; for
        /// example, red 86 becomes 106 and 66. LinkColor repeats AccentColor, as in the light set.
        /// </summary>
        public static ThemeColors DefaultDark => new ThemeColors
        {
            BackgroundColor = System.Drawing.Color.FromArgb(30, 30, 30),
            ForegroundColor = System.Drawing.Color.FromArgb(230, 230, 230),
            PanelColor = System.Drawing.Color.FromArgb(45, 45, 45),
            AccentColor = System.Drawing.Color.FromArgb(86, 156, 214),
            AccentLightColor = System.Drawing.Color.FromArgb(106, 176, 234),
            AccentDarkColor = System.Drawing.Color.FromArgb(66, 136, 194),
            MutedColor = System.Drawing.Color.FromArgb(153, 153, 153),
            ErrorColor = System.Drawing.Color.FromArgb(244, 71, 71),
            SuccessColor = System.Drawing.Color.FromArgb(80, 200, 120),
            WarningColor = System.Drawing.Color.FromArgb(255, 193, 7),
            LinkColor = System.Drawing.Color.FromArgb(86, 156, 214)
        };
    }
}
