/*
 * Text color for a row in the sources list, chosen by source type and current theme. The type is
 * normalized like SourceIconHelper does and matched by the first key it contains; the dark theme
 * gets a lighter shade of the same hue. Unknown or empty types use the theme's foreground color.
 */
using System.Drawing;
using ixteVia.Models;

namespace ixteVia.Services
{
    public static class SourceColorHelper
    {
        // Key, light-theme color, dark-theme color.
        private static readonly (string Key, Color Light, Color Dark)[] TypeColors =
        {
            ("airplay", Color.FromArgb(0, 102, 204), Color.FromArgb(102, 178, 255)),
            ("bluetooth", Color.FromArgb(0, 82, 160), Color.FromArgb(90, 160, 255)),
            ("spotify", Color.FromArgb(20, 140, 60), Color.FromArgb(30, 215, 96)),
            ("upnp", Color.FromArgb(128, 64, 160), Color.FromArgb(190, 140, 230)),
            ("raat", Color.FromArgb(160, 90, 0), Color.FromArgb(240, 170, 70)),
            ("optical", Color.FromArgb(180, 30, 30), Color.FromArgb(255, 110, 110)),
            ("digital", Color.FromArgb(170, 50, 90), Color.FromArgb(240, 120, 160)),
            ("line", Color.FromArgb(90, 90, 90), Color.FromArgb(190, 190, 190)),
            ("phono", Color.FromArgb(120, 80, 40), Color.FromArgb(210, 165, 120))
        };

        public static Color GetSourceTypeColor(string? sourceType)
        {
            if (!string.IsNullOrEmpty(sourceType))
            {
                var normalized = sourceType.ToLowerInvariant().Replace("_", "").Replace(" ", "");
                foreach (var (key, light, dark) in TypeColors)
                {
                    if (normalized.Contains(key))
                        return ThemeManager.CurrentTheme == AppTheme.Dark ? dark : light;
                }
            }
            return ThemeManager.CurrentColors.ForegroundColor;
        }
    }
}
