/*
 * Holds the app-wide light or dark choice and its color set, and paints forms and their controls
 * from it. Initialize loads the saved choice from ConfigManager without raising ThemeChanged.
 * SetTheme switches the theme, saves it and raises ThemeChanged only when the theme actually
 * changes. ApplyThemeToForm walks the control tree depth first, parent before children, so
 * controls that copy their parent's color see the already themed value. The color lookup by name
 * and the status color set both read CurrentColors, so they follow the last Initialize or
 * SetTheme.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Theme Manager - Handles Light/Dark theme switching
    /// Integrates with ConfigManager for persistent theme preferences
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Current active theme
        /// </summary>
        public static AppTheme CurrentTheme { get; private set; } = AppTheme.Light;
        
        /// <summary>
        /// Current theme colors
        /// </summary>
        public static ThemeColors CurrentColors { get; private set; } = ThemeColors.DefaultLight;
        
        /// <summary>
        /// Event raised when theme changes
        /// </summary>
        public static event Action<ThemeColors>? ThemeChanged;
        
        /// <summary>
        /// Initialize theme system with saved preference
        /// </summary>
        public static void Initialize()
        {
            // ConfigManager.Config must be loaded before this runs; until then the Light defaults
            // from the property initializers apply.
            CurrentTheme = ConfigManager.Config.Theme;
            CurrentColors = CurrentTheme == AppTheme.Dark ? ThemeColors.DefaultDark : ThemeColors.DefaultLight;
        }
        
        /// <summary>
        /// Switch to specified theme
        /// </summary>
        public static void SetTheme(AppTheme theme)
        {
            // Choosing the current theme does nothing: nothing is saved and no event is raised.
            if (CurrentTheme != theme)
            {
                CurrentTheme = theme;
                CurrentColors = theme == AppTheme.Dark ? ThemeColors.DefaultDark : ThemeColors.DefaultLight;
                
                // Save preference
                ConfigManager.Config.Theme = theme;
                // The save is started but not awaited, so ThemeChanged fires before it finishes
                // and save errors do not reach this caller.
                ConfigManager.SaveAsync();
                
                // Notify theme change
                ThemeChanged?.Invoke(CurrentColors);
            }
        }
        
        /// <summary>
        /// Apply current theme to a form and all its controls
        /// </summary>
        public static void ApplyThemeToForm(Form form)
        {
            // Apply to form itself
            form.BackColor = CurrentColors.BackgroundColor;
            form.ForeColor = CurrentColors.ForegroundColor;
            
            // Apply to all controls recursively
            ApplyThemeToControls(form.Controls);
        }
        
        /// <summary>
        /// Apply theme colors to controls without changing their size or layout
        /// </summary>
        private static void ApplyThemeToControls(Control.ControlCollection controls)
        {
            // Case order matters because the first matching type wins. FlowLayoutPanel and
            // TableLayoutPanel take the Panel branch, and any unlisted control type gets the
            // default panel and foreground colors. Every branch, including the ones that change
            // nothing, still reaches the recursion below.
            foreach (Control control in controls)
            {
                // Apply to control based on type
                switch (control)
                {
                    case Panel panel:
                        panel.BackColor = CurrentColors.PanelColor;
                        panel.ForeColor = CurrentColors.ForegroundColor;
                        break;
                        
                    // A label named _streamSensingIcon keeps its own colors; the break only leaves
                    // the switch, so its children are still themed.
                    case Label label:
                        // Special case for sensing icon labels that have their own colors
                        if (label.Name == "_streamSensingIcon")
                        {
                            // Don't touch sensing icon colors - they're managed by ApplySourceLabelColors
                            break;
                        }
                        // The label copies its parent's already themed BackColor: inside a panel
                        // it gets PanelColor, and directly on the form it gets BackgroundColor. A
                        // label with no parent falls back to PanelColor.
                        label.BackColor = label.Parent?.BackColor ?? CurrentColors.PanelColor;
                        label.ForeColor = CurrentColors.ForegroundColor;
                        break;
                        
                    // Only Flat buttons are recolored, since FlatAppearance only affects them;
                    // buttons of any other style keep their current colors.
                    case Button button:
                        // Don't change FlatStyle - it affects control size and layout
                        if (button.FlatStyle == FlatStyle.Flat)
                        {
                            button.BackColor = CurrentColors.PanelColor;
                            button.ForeColor = CurrentColors.ForegroundColor;
                            button.FlatAppearance.BorderColor = CurrentColors.ForegroundColor;
                        }
                        break;
                        
                    // Only the background is set here; the recursion below still visits any
                    // children.
                    case TrackBar trackBar:
                        // Keep TrackBar compact - don't change its size
                        trackBar.BackColor = CurrentColors.PanelColor;
                        // TrackBars don't support ForeColor well
                        break;
                        
                    case TextBox textBox:
                        textBox.BackColor = CurrentColors.PanelColor;
                        textBox.ForeColor = CurrentColors.ForegroundColor;
                        break;
                        
                    case ListView listView:
                        listView.BackColor = CurrentColors.PanelColor;
                        listView.ForeColor = CurrentColors.ForegroundColor;
                        // Apply theme to items
                        foreach (ListViewItem item in listView.Items)
                        {
                            // Only items still on the default text color or on black are
                            // recolored, so items given another color elsewhere keep it.
                            if (item.ForeColor == SystemColors.WindowText || item.ForeColor == Color.Black)
                            {
                                item.ForeColor = CurrentColors.ForegroundColor;
                            }
                        }
                        break;
                        
                    case ListBox listBox:
                        listBox.BackColor = CurrentColors.PanelColor;
                        listBox.ForeColor = CurrentColors.ForegroundColor;
                        break;
                        
                    case GroupBox groupBox:
                        groupBox.BackColor = CurrentColors.PanelColor;
                        groupBox.ForeColor = CurrentColors.ForegroundColor;
                        break;
                        
                    default:
                        // For any other controls, apply basic theming
                        control.BackColor = CurrentColors.PanelColor;
                        control.ForeColor = CurrentColors.ForegroundColor;
                        break;
                }
                
                // Recursively apply to child controls
                if (control.Controls.Count > 0)
                {
                    // Children are themed after their parent, which is what lets the label branch
                    // copy an already updated parent color.
                    ApplyThemeToControls(control.Controls);
                }
            }
        }
        
        /// <summary>
        /// Get theme-aware color for specific elements
        /// </summary>
        public static Color GetThemeAwareColor(string colorType)
        {
            // The name is matched without regard to case, and any unknown name gives Black.
            // colorType must not be null, because ToLower is called on it. For example,
            // "AccentLight" maps to AccentLightColor. "hidden" uses fixed grays chosen by theme,
            // while GetThemeAwareStatusColors uses MutedColor for its hidden color.
            return colorType.ToLower() switch
            {
                "background" => CurrentColors.BackgroundColor,
                "foreground" => CurrentColors.ForegroundColor,
                "panel" => CurrentColors.PanelColor,
                "accent" => CurrentColors.AccentColor,
                "accentlight" => CurrentColors.AccentLightColor,
                "accentdark" => CurrentColors.AccentDarkColor,
                "muted" => CurrentColors.MutedColor,
                "error" => CurrentColors.ErrorColor,
                "success" => CurrentColors.SuccessColor,
                "warning" => CurrentColors.WarningColor,
                "link" => CurrentColors.LinkColor,
                "hidden" => CurrentTheme == AppTheme.Dark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180), // Medium gray/silver for hidden status
                "visible" => CurrentColors.ForegroundColor, // Black in light mode, white in dark mode
                _ => Color.Black
            };
        }
        
        /// <summary>
        /// Get theme-aware status icon colors
        /// </summary>
        public static ThemeAwareStatusColors GetThemeAwareStatusColors()
        {
            // A new object is built from CurrentColors on each call, so a copy kept by a caller
            // does not follow later theme changes.
            return new ThemeAwareStatusColors
            {
                visible = CurrentColors.ForegroundColor, // Black in light, white in dark
                hidden = CurrentColors.MutedColor,      // Theme-aware medium tone
                error = CurrentColors.ErrorColor         // Theme-aware error color
            };
        }
        
        /// <summary>
        /// Dispose all resources used by ThemeManager
        /// </summary>
        public static void Dispose()
        {
            // No cached resources to dispose currently
            // This method is provided to satisfy the dispose chain pattern
        }
        
    }
}
