/*
 * Holds the constants shared across the app, grouped into nested static classes: config defaults,
 * alternative API paths for audio settings, status display strings and their lookup functions,
 * model and feature name lists, About box text, CLI strings, per-form layout sizes, UI timings and
 * icons, and version strings. Nothing here is computed from anything else, so related values (the
 * version literals, the duplicate glyphs, matching min and default sizes) must be kept consistent
 * by hand. The string arrays are static readonly: the references are fixed, but any caller can
 * still overwrite their elements.
 */
using System;

namespace ixteVia.Models
{
    /// <summary>
    /// Application-wide constants for ixteVia
    /// Centralized location for all hardcoded values to improve maintainability
    /// </summary>
    public static class AppConstants
    {
        // Version information moved to end of file with comprehensive Version class

        // Configuration timing and defaults
        public const int CONFIG_RELOAD_DEBOUNCE_MS = 500;

        /// <summary>
        /// These are the starting values for settings. They hold no user choices themselves.
        /// </summary>
        public static class ConfigDefaults
        {
            public const int MAX_LOG_FILE_SIZE_MB = 10;
            public const int MAX_LOG_FILE_AGE_DAYS = 7;
            /// <summary>
            /// This is a property rather than a const, but it always returns Verbose, the lowest
            /// level of LogLevel, so all messages pass.
            /// </summary>
            public static LogLevel DEFAULT_LOG_LEVEL => LogLevel.Verbose;
            public const bool ENABLE_AUTO_SAVE = true;
            public const int AUTO_SAVE_INTERVAL_SECONDS = 60;
            public const string DEFAULT_APP_DATA_FOLDER_NAME = "ixteVia";
            /// <summary>
            /// The volume change applied per step, in the same 0-100 scale the device API uses.
            /// </summary>
            public const int VOLUME_STEP_SIZE = 5;
            public const bool MINIMIZE_TO_TRAY_ON_STARTUP = false;
            public const bool ALWAYS_MINIMIZE_TO_TRAY = false;
            public const string DEFAULT_TRAY_ICON = "App Icon";
            public const bool ENABLE_AUTO_RESIZE = true;
            public const bool SUPPRESS_HIDE_DEVICE_CONFIRMATION = false;
            public const bool ENABLE_CUSTOM_LISTVIEW_HEADERS = true;
            public const bool USE_SYSTEM_HEADER_COLORS = false;
            /// <summary>
            /// Light and dark values come in matching pairs, so any new theme color needs both.
            /// </summary>
            public const string LISTVIEW_HEADER_TEXT_COLOR_LIGHT = "#000000"; // Black text for light theme
            public const string LISTVIEW_HEADER_TEXT_COLOR_DARK = "#F1F1F1"; // White text for dark theme
            public const string LISTVIEW_HEADER_BACK_COLOR_LIGHT = "#F0F0F0"; // Light gray background for light theme
            public const string LISTVIEW_HEADER_BACK_COLOR_DARK = "#2D2D30"; // Dark gray background for dark theme
            public const bool ENABLE_VOLUME_HOTKEYS = true;
            public const bool USE_MULTIMEDIA_KEYS = true;
            public const bool ENABLE_MEDIA_PLAYBACK_KEYS = true;
            public const bool REGISTER_GLOBAL_HOTKEYS = false;
            public const bool ENABLE_SCREENSHOT_MODE = false;
            public const bool AUTO_DEPLOY_SCREENSHOTS = false;
            public const bool OPEN_PREVIEW_AFTER_CAPTURE = true;
            public const bool CAPTURE_FULL_SCREEN = false;
            public const bool GENERATE_HTML_PREVIEW = true;
            public const bool SAVE_SCREENSHOT_MANIFEST = true;
            public const bool ENABLE_TOAST_NOTIFICATIONS = true;
            public const bool ENABLE_BALLOON_NOTIFICATIONS = true;
            public const bool ENABLE_GLOBAL_HOTKEYS = false;
            public const bool SHOW_VOLUME_TOAST_NOTIFICATIONS = true;
        }

        // API endpoint paths for equalizer and audio settings
        public static class ApiEndpoints
        {
            /// <summary>
            /// Alternative relative paths for the same equalizer setting, kept in a fixed order.
            /// </summary>
            public static readonly string[] EqualizerPaths = new[]
            {
                "audio/equalizer",
                "equalizer", 
                "soundSettings/equalizer",
                "audio/settings/equalizer",
                "settings/equalizer",
                "eq",
                "audio/eq",
                "sound/equalizer"
            };

            /// <summary>
            /// Both camelCase and lowercase forms are listed because path segments are matched as
            /// plain text.
            /// </summary>
            public static readonly string[] NightModePaths = new[]
            {
                "audio/nightMode",
                "nightMode",
                "settings/nightMode",
                "audio/settings/nightMode",
                "powerSettings/nightMode",
                "nightmode", // Also try lowercase
                "audio/nightmode",
                "settings/nightmode"
            };

            /// <summary>
            /// Four spellings of the same stream sensing setting.
            /// </summary>
            public static readonly string[] StreamSensingPaths = new[]
            {
                "audio/streamSensing",      // Primary endpoint confirmed working
                "streamSensing",            // Alternative
                "audio/streamSense",        // Variation
                "streamSense"               // Variation without 'ing'
            };
        }

        // Device status display constants
        public static class DeviceStatus
        {
            /// <summary>
            /// ONLINE_ICON and OFFLINE_ICON are the same glyph, so the icon alone cannot tell these
            /// states apart.
            /// </summary>
            public const string CONNECTED_ICON = "🔗";
            public const string ONLINE_ICON = "●";        // Changed from 🟢 to match arrows
            public const string OFFLINE_ICON = "●";       // Changed from 🔴 to match arrows
            public const string CHECKING_ICON = "↻";      // Changed from 🟡 to match arrows
            public const string ERROR_ICON = "⚠";

            /// <summary>
            /// Each display string is its icon, a space and a word. Change the icon and the
            /// matching string together.
            /// </summary>
            public const string CONNECTED = "🔗 Connected";
            public const string ONLINE = "● Online";
            public const string OFFLINE = "● Offline";
            public const string CHECKING = "↻ Checking";
            public const string ERROR = "⚠ Error";

            /// <summary>
            /// The match ignores case. Null or empty gives Offline, and an unknown status comes
            /// back unchanged with its original casing, so "Standby" displays as "Standby".
            /// </summary>
            public static string GetStatusDisplay(string status)
            {
                if (string.IsNullOrEmpty(status))
                    return OFFLINE;

                var normalized = status.ToLowerInvariant();
                return normalized switch
                {
                    "connected" => CONNECTED,
                    "online" => ONLINE,
                    "offline" => OFFLINE,
                    "checking" => CHECKING,
                    "error" => ERROR,
                    _ => status
                };
            }

            /// <summary>
            /// Unlike GetStatusDisplay, an unknown status falls back to the offline icon instead of
            /// being passed through.
            /// </summary>
            public static string GetStatusIcon(string status)
            {
                if (string.IsNullOrEmpty(status))
                    return OFFLINE_ICON;

                var normalized = status.ToLowerInvariant();
                return normalized switch
                {
                    "connected" => CONNECTED_ICON,
                    "online" => ONLINE_ICON,
                    "offline" => OFFLINE_ICON,
                    "checking" => CHECKING_ICON,
                    "error" => ERROR_ICON,
                    _ => OFFLINE_ICON
                };
            }
        }

        // Source status display constants
        public static class SourceStatus
        {
            /// <summary>
            /// Several of these glyphs include an emoji presentation selector, so their string
            /// length is more than one char.
            /// </summary>
            public const string ACTIVE_ICON = "▶️";
            public const string AVAILABLE_ICON = "✅";
            public const string UNAVAILABLE_ICON = "❌";
            public const string CONNECTING_ICON = "🔄";
            public const string PAUSED_ICON = "⏸️";
            public const string STOPPED_ICON = "⏹️";
            /// <summary>
            /// The source-type icons have no display string or lookup case in this class.
            /// </summary>
            public const string BLUETOOTH_ICON = "🔵";
            public const string NETWORK_ICON = "🌐";
            public const string OPTICAL_ICON = "🔴";
            public const string ANALOG_ICON = "🎵";

            public const string ACTIVE = "▶️ Active";
            public const string AVAILABLE = "✅ Available";
            public const string UNAVAILABLE = "❌ Unavailable";
            public const string CONNECTING = "🔄 Connecting";
            public const string PAUSED = "⏸️ Paused";
            public const string STOPPED = "⏹️ Stopped";

            /// <summary>
            /// The empty check runs before isActive, so an empty status gives Available even when
            /// isActive is true. Otherwise isActive forces Active whatever the status says. Both
            /// "active" and "playing" map to Active, and unknown values pass through unchanged.
            /// </summary>
            public static string GetStatusDisplay(string status, bool isActive = false)
            {
                if (string.IsNullOrEmpty(status))
                    return AVAILABLE;

                var normalized = status.ToLowerInvariant();
                
                if (isActive)
                    return ACTIVE;
                
                return normalized switch
                {
                    "active" => ACTIVE,
                    "playing" => ACTIVE,
                    "available" => AVAILABLE,
                    "unavailable" => UNAVAILABLE,
                    "connecting" => CONNECTING,
                    "paused" => PAUSED,
                    "stopped" => STOPPED,
                    _ => status
                };
            }
        }

        // Device capabilities checking
        public static class DeviceCapabilities
        {
            /// <summary>
            /// A fixed list of model names. No code in this class compares against it, so case and
            /// exact-match rules are up to the caller.
            /// </summary>
            public static readonly string[] PhantomModels = new[]
            {
                "Phantom I",
                "Phantom II",
                "Phantom Premier",
                "Phantom Reactor",
                "Phantom Gold",
                "Phantom Silver"
            };

            /// <summary>
            /// Feature identifiers stored as plain strings.
            /// </summary>
            public static readonly string[] AdvancedFeatures = new[]
            {
                "AdvancedEqualizer",
                "StreamSensing",
                "NightMode",
                "SpatialAudio",
                "AdaptiveEqualizer"
            };
        }

        // Application metadata for About dialog
        public static class AboutBox
        {
            public const string APP_NAME = "ixteVia";
            public const string DESCRIPTION = "Devialet SelneVio Control";
            public const string COPYRIGHT = "© Dorvelor LLC all rights reserved 2025";
            public const string CRAFTED_WITH_LOVE = "Crafted w/♥";
            /// <summary>
            /// These are the same address with and without the scheme.
            /// </summary>
            public const string HOMEPAGE_URL = "dorvelor.example/ixteVia";
            public const string FULL_HOMEPAGE_URL = "https://dorvelor.example/ixteVia";
            /// <summary>
            /// The tagline is split into two parts. The leading and trailing spaces are part of the
            /// text.
            /// </summary>
            public const string TAGLINE_PART1 = " 🌪  Disrupt the";
            public const string TAGLINE_PART2 = "silence. 🔊 ";
            public const string TAGLINE_HASHTAG = "#DominateTheDecibels 🔥";
            public const string HONK_MESSAGE = "📯 Honk honk! 📯";
            /// <summary>
            /// A composite format string: {0} receives the version.
            /// </summary>
            public const string VERSION_FORMAT = "Version {0}-rc";
        }

        // CLI mode constants
        public static class CLI
        {
            /// <summary>
            /// CliMode writes these same texts as literals and does not read these constants, so
            /// editing them alone does not change the CLI prompt or banner.
            /// </summary>
            public const string PROMPT = "sala>";
            public const string CONNECTED_PROMPT_FORMAT = "sala@{0}>";
            public const string VERSION_HEADER = "ixteVia CLI Mode v1.0.0.813";
            /// <summary>
            /// Numbers are kept as strings here and must be parsed before use in arithmetic.
            /// </summary>
            public const string DISCOVERY_TIMEOUT_SECONDS = "5";
            public const string DEFAULT_POLLING_INTERVAL_SECONDS = "20";
        }
        
        // DeviceManagementForm specific constants
        public static class DeviceManagementForm
        {
            /// <summary>
            /// In each form group the default size is at least the minimum size. Keep that true
            /// when changing either one.
            /// </summary>
            public const int FORM_DEFAULT_WIDTH = 1000;
            public const int FORM_DEFAULT_HEIGHT = 600;
            public const int FORM_MIN_WIDTH = 800;
            public const int FORM_MIN_HEIGHT = 500;
            public const int BUTTON_PANEL_HEIGHT = 50;
            public const int INSTRUCTION_PANEL_HEIGHT = 40;
        }

        // HideDeviceDialog specific constants
        public static class HideDeviceDialog
        {
            /// <summary>
            /// These are pixel positions for a manually laid-out dialog. The label spans y 20 to
            /// 70, the checkbox starts at 75, and the 25-pixel buttons at 105 end at 130.
            /// </summary>
            public const int DIALOG_WIDTH = 400;
            public const int DIALOG_HEIGHT = 180;
            public const int MESSAGE_LABEL_X = 12;
            public const int MESSAGE_LABEL_Y = 20;
            public const int MESSAGE_LABEL_WIDTH = 360;
            public const int MESSAGE_LABEL_HEIGHT = 50;
            public const int CHECKBOX_Y = 75;
            public const int CHECKBOX_WIDTH = 250;
            public const int CHECKBOX_HEIGHT = 20;
            public const int BUTTON_Y = 105;
            public const int BUTTON_WIDTH = 75;
            public const int BUTTON_HEIGHT = 25;
            public const int BUTTON_SPACING = 10;
            public const string DIALOG_TITLE = "Hide Device";
            /// <summary>
            /// {0} receives the device name. STATUS_HIDDEN uses the same placeholder.
            /// </summary>
            public const string MESSAGE_FORMAT = "Hide device '{0}' from the device list?\n\nYou can restore it later via the context menu.";
            public const string CHECKBOX_TEXT = "Don't show this confirmation next time";
            public const string BUTTON_YES = "Yes";
            public const string BUTTON_NO = "No";
            public const string STATUS_HIDDEN = "Device '{0}' hidden";
            public const string STATUS_CONFIRMATIONS_ENABLED = "Hide device confirmations re-enabled";
            public const string MENU_ENABLE_CONFIRMATIONS = "Enable Hide Confirmations";
        }

        // LogForm specific constants
        public static class LogForm
        {
            /// <summary>
            /// The minimum sizes are below the defaults: 600x300 against 800x500.
            /// </summary>
            public const int FORM_DEFAULT_WIDTH = 800;
            public const int FORM_DEFAULT_HEIGHT = 500;
            public const int FORM_MIN_WIDTH = 600;
            public const int FORM_MIN_HEIGHT = 300;
            public const int CLEAR_BUTTON_WIDTH = 80;
            public const int SAVE_BUTTON_WIDTH = 80;
            public const int BUTTON_PANEL_HEIGHT = 40;
            public const int BUTTON_MARGIN = 10;
        }
        
        // NetworkDiagnosticsForm specific constants
        public static class NetworkDiagnosticsForm
        {
            /// <summary>
            /// The header (80), button (50) and footer (60) panels take 190 of the 400-pixel
            /// minimum height.
            /// </summary>
            public const int FORM_DEFAULT_WIDTH = 600;
            public const int FORM_DEFAULT_HEIGHT = 500;
            public const int FORM_MIN_WIDTH = 500;
            public const int FORM_MIN_HEIGHT = 400;
            public const int HEADER_PANEL_HEIGHT = 80;
            public const int BUTTON_PANEL_HEIGHT = 50;
            public const int FOOTER_PANEL_HEIGHT = 60;
        }
        
        // SourcesManagementForm specific constants
        public static class SourcesManagementForm
        {
            /// <summary>
            /// The instruction panel (70) plus button panel (50) leave 380 of the 500-pixel minimum
            /// height for content.
            /// </summary>
            public const int FORM_DEFAULT_WIDTH = 900;
            public const int FORM_DEFAULT_HEIGHT = 650;
            public const int FORM_MIN_WIDTH = 700;
            public const int FORM_MIN_HEIGHT = 500;
            public const int INSTRUCTION_PANEL_HEIGHT = 70;
            public const int BUTTON_PANEL_HEIGHT = 50;
        }
        
        // ModernMainForm specific constants
        public static class UI
        {
            // Timing constants
            public const int API_TIMEOUT_SECONDS = 3;
            /// <summary>
            /// The 3-second API timeout is well under the 20-second polling interval, so a slow
            /// request ends before the next poll.
            /// </summary>
            public const int POLLING_INTERVAL_SECONDS = 20;
            public const int VOLUME_THROTTLE_MS = 100;
            /// <summary>
            /// This is a separate constant from VOLUME_THROTTLE_MS, though both are 100. Changing
            /// one does not change the other.
            /// </summary>
            public const int VOLUME_CHANGE_THROTTLE_MS = 100;     // Volume change throttle delay
            public const int SOURCE_SWITCH_DELAY_MS = 300;
            public const int STATE_REFRESH_DELAY_MS = 200;
            public const int PLAY_PAUSE_DELAY_MS = 150;
            public const int MUTE_OPERATION_DELAY_MS = 100;       // Mute operation delay
            public const int STATUS_TIMER_INTERVAL_MS = 2000;
            public const int LOG_BOUNDS_DEBOUNCE_MS = 500;
            public const int TOOLTIP_ANIMATION_DELAY_MS = 1000;   // Tooltip animation delay
            
            // AnimatedSplitLabel timing constants
            public const int ANIMATED_SPLIT_LABEL_SHYNESS_MS = 1500;           // Shyness duration before popping (1.5 seconds)
            public const int ANIMATED_SPLIT_LABEL_ATTRACT_INTERVAL_MS = 15000;  // Attract animation interval (15 seconds)
            public const int ANIMATED_SPLIT_LABEL_POP_DURATION_MS = 300;       // Pop animation duration (300ms)
            
            // Form dimensions
            public const int FORM_WIDTH = 270;
            /// <summary>
            /// The default width equals the minimum width, so the form cannot be made narrower than
            /// it starts. Its height can shrink from 437 to 318.
            /// </summary>
            public const int FORM_HEIGHT = 437;
            public const int MINIMUM_FORM_WIDTH = 270;
            public const int MINIMUM_FORM_HEIGHT = 318;
            
            // Panel dimensions
            public const int DEVICE_LIST_HEIGHT = 140;
            public const int CONTROL_PANEL_HEIGHT = 80;
            public const int STATUS_PANEL_HEIGHT = 28;
            
            // Device list specific dimensions
            public const int STAR_ICON_CLICK_AREA_WIDTH = 28; // Width of clickable area for star icon (extra space for border)
            
            // Icon bar layout constants
            public const int ICON_MARGIN_X = 8;                      // Left margin for icon panel
            public const int ICON_MARGIN_Y = 4;                      // Top margin for icon panel  
            public const int ICON_SPACING = 6;                       // Spacing between main form icons
            public const int MORE_MENU_OFFSET = 5;                   // Spacing between primary icons and hamburger menu
            public const int ICON_SIZE = 20;                         // Main form icon size (reduced by 20% from 25)
            public const int ICON_SIZE_SMALL = 16;                   // Small icon size for context menus
            
            // SourcesPanel specific constants
            public const int SOURCE_ICON_SIZE = 32;                  // SourcesPanel icon size
            public const int SOURCE_ICON_COLUMN_WIDTH = 85;          // SourcesPanel icon column width
            public const int SOURCE_ITEM_HEIGHT = 36;               // SourcesPanel item height (increased to accommodate icons)
            /// <summary>
            /// The two counts match the glyphs named in their comments: three primary icons and two
            /// utility icons.
            /// </summary>
            public const int PRIMARY_ICONS_COUNT = 3;                // 🔧 📄 ↻
            public const int UTILITY_ICONS_COUNT = 2;                // ⏸ ▶
            /// <summary>
            /// This is the same glyph as Icons.SOURCES_MANAGE and Icons.SETTINGS, and
            /// MORE_MENU_ICON matches Icons.MORE. Anything telling these apart cannot rely on the
            /// text.
            /// </summary>
            public const string SOURCES_MANAGER_ICON = "🔧";          // Sources Manager icon (moved here from first bar)
            public const string MORE_MENU_ICON = "≡";                // Hamburger menu icon
            
            // Icon set for main form controls (Unicode symbols)
            public static class Icons
            {
                public const string THEME_LIGHT = "☀";               // 🔆 Warning symbol with color applied when active
                public const string THEME_DARK = "🌙";                // Unicode moon emoji for night mode
                public const string LOG = "📋";                      // Unicode log file emoji
                public const string BACK = "←";                      // Unicode left arrow
                public const string MORE = "≡";                      // Unicode hamburger menu
                public const string SOURCES_MANAGE = "🔧";            // Unicode wrench tool
                public const string RECONNECT = "🔄";               // Unicode refresh arrows  
                public const string GROUPS = "👥";                  // Unicode people in silhouette
                public const string DIAGNOSTICS = "🏥";             // Unicode hospital building
                public const string SETTINGS = "🔧";                 // Unicode wrench
                public const string PAUSE = "⏸";                   // Unicode pause button
                public const string RESUME = "▶";                   // Unicode play button
                public const string API_EXPLORER = "⛏️";              // Unicode pick axe
            }
        }

        // Version management constants - bump version and build numbers for releases
        public const string APP_VERSION = "1.0.0.813";
        public const string APP_BUILD = "813";
        public const string APP_BUILD_DATE = "2025-08-13";
        /// <summary>
        /// A free-text state label. The comment lists the values used.
        /// </summary>
        public const string RELEASE_STATE = "RC"; // RC, Beta, Alpha, Release

        // Version display constants for centralized version string management
        public static class Version
        {
            /// <summary>
            /// Full version string including build info for display purposes
            /// Format: "1.0.0.813 Build 813"
            /// </summary>
            public const string FULL_VERSION_STRING = "1.0.0.813 Build 813";
            
            /// <summary>
            /// Short version string for simplified display
            /// Format: "1.0.0.813"
            /// </summary>
            public const string SHORT_VERSION = "1.0.0.813";
            
            /// <summary>
            /// Build number only
            /// Format: "813"
            /// </summary>
            public const string BUILD_NUMBER = "813";
        }
    }
}
