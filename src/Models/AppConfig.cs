/*
 * The application settings object that ConfigManager loads from and saves to config.json. It is
 * serialised by Newtonsoft.Json with default settings, so each property name is its JSON key.
 * Starting values come from AppConstants.ConfigDefaults and AppConstants.UI. Every collection is
 * non-null on a new instance; the hotkey table starts filled, so it carries
 * ObjectCreationHandling.Replace, otherwise Newtonsoft would merge the saved entries into the
 * defaults. EnsureInitialized restores collections that a file set to null. Device names are keyed
 * by IP; a name the user chose is listed in CustomizedDeviceNames so discovery does not overwrite
 * it. Sources are hidden by id, and a hidden source is also recognised by its device and type
 * through SourceIdentifiers, because a speaker may give a source a new id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ixteVia.Models
{
    /// <summary>
    /// Persisted application settings
    /// </summary>
    public class AppConfig
    {
        // Devices
        public Dictionary<string, string> DeviceNames { get; set; } = new();
        /// <summary>
        /// IPs whose name in DeviceNames was set by the user; discovery leaves those names alone.
        /// </summary>
        public List<string> CustomizedDeviceNames { get; set; } = new();
        public List<string> FavoriteDevices { get; set; } = new();
        public List<string> HiddenDevices { get; set; } = new();
        public Dictionary<string, DeviceSettings> DeviceSettings { get; set; } = new();
        public Dictionary<string, DeviceInfoCache> DeviceInfoCache { get; set; } = new();
        public DevialetNamespace PreferredNamespace { get; set; }
        public string? LastConnectedDeviceIp { get; set; }

        // Sources
        public List<string> HiddenSources { get; set; } = new();
        public Dictionary<string, string> SourceFriendlyNames { get; set; } = new();
        public Dictionary<string, string> SourceCustomIcons { get; set; } = new();
        public Dictionary<string, SourceIdentifier> SourceIdentifiers { get; set; } = new();

        // Hotkeys
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public Dictionary<string, string>? CustomHotkeyMappings { get; set; } = GetDefaultHotkeyMappings();
        public bool EnableGlobalHotkeys { get; set; } = AppConstants.ConfigDefaults.ENABLE_GLOBAL_HOTKEYS;
        public bool RegisterGlobalHotkeys { get; set; } = AppConstants.ConfigDefaults.REGISTER_GLOBAL_HOTKEYS;

        // Behaviour
        public int PollingIntervalSeconds { get; set; } = AppConstants.UI.POLLING_INTERVAL_SECONDS;
        public int VolumeStepSize { get; set; } = AppConstants.ConfigDefaults.VOLUME_STEP_SIZE;
        public AppTheme Theme { get; set; } = AppTheme.Light;
        public LogLevel MinimumLogLevel { get; set; } = AppConstants.ConfigDefaults.DEFAULT_LOG_LEVEL;
        public string? AppDataLocation { get; set; }
        /// <summary>
        /// Install ID that InstallLicenseService reads by reflection when the registry has none.
        /// </summary>
        public string? LicenseId { get; set; }

        // Tray and notifications
        public bool MinimizeToTrayOnStartup { get; set; } = AppConstants.ConfigDefaults.MINIMIZE_TO_TRAY_ON_STARTUP;
        public bool AlwaysMinimizeToTray { get; set; } = AppConstants.ConfigDefaults.ALWAYS_MINIMIZE_TO_TRAY;
        public bool ShowTrayNotificationOnFirstMinimize { get; set; } = true;
        public bool SuppressTrayNotification { get; set; }
        public bool EnableBalloonNotifications { get; set; } = AppConstants.ConfigDefaults.ENABLE_BALLOON_NOTIFICATIONS;
        public bool EnableToastNotifications { get; set; } = AppConstants.ConfigDefaults.ENABLE_TOAST_NOTIFICATIONS;
        public string CustomTrayIcon { get; set; } = AppConstants.ConfigDefaults.DEFAULT_TRAY_ICON;
        public bool SuppressHideDeviceConfirmation { get; set; } = AppConstants.ConfigDefaults.SUPPRESS_HIDE_DEVICE_CONFIRMATION;

        // Appearance
        public bool EnableCustomListViewHeaders { get; set; } = AppConstants.ConfigDefaults.ENABLE_CUSTOM_LISTVIEW_HEADERS;
        public bool UseSystemHeaderColors { get; set; } = AppConstants.ConfigDefaults.USE_SYSTEM_HEADER_COLORS;
        public string ListViewHeaderTextColorLight { get; set; } = AppConstants.ConfigDefaults.LISTVIEW_HEADER_TEXT_COLOR_LIGHT;
        public string ListViewHeaderTextColorDark { get; set; } = AppConstants.ConfigDefaults.LISTVIEW_HEADER_TEXT_COLOR_DARK;
        public string ListViewHeaderBackColorLight { get; set; } = AppConstants.ConfigDefaults.LISTVIEW_HEADER_BACK_COLOR_LIGHT;
        public string ListViewHeaderBackColorDark { get; set; } = AppConstants.ConfigDefaults.LISTVIEW_HEADER_BACK_COLOR_DARK;
        public bool EnableAutoResize { get; set; } = AppConstants.ConfigDefaults.ENABLE_AUTO_RESIZE;
        public int MinimumFormHeight { get; set; } = AppConstants.UI.MINIMUM_FORM_HEIGHT;
        public int AnimatedSplitLabelAttractIntervalMs { get; set; } = AppConstants.UI.ANIMATED_SPLIT_LABEL_ATTRACT_INTERVAL_MS;
        public int AnimatedSplitLabelShynessMs { get; set; } = AppConstants.UI.ANIMATED_SPLIT_LABEL_SHYNESS_MS;
        public int AnimatedSplitLabelPopDurationMs { get; set; } = AppConstants.UI.ANIMATED_SPLIT_LABEL_POP_DURATION_MS;

        // Windows
        public WindowState MainWindow { get; set; } = new();
        public WindowState LogWindow { get; set; } = new();

        // About panel taglines
        public int[]? DiscoveredTaglines { get; set; }
        public DateTime LastTaglineRevealTime { get; set; }

        /// <summary>
        /// Replaces collections and window states that a loaded file left null.
        /// </summary>
        public void EnsureInitialized()
        {
            DeviceNames ??= new();
            CustomizedDeviceNames ??= new();
            FavoriteDevices ??= new();
            HiddenDevices ??= new();
            DeviceSettings ??= new();
            DeviceInfoCache ??= new();
            HiddenSources ??= new();
            SourceFriendlyNames ??= new();
            SourceCustomIcons ??= new();
            SourceIdentifiers ??= new();
            MainWindow ??= new();
            LogWindow ??= new();
        }

        /// <summary>
        /// Default global hotkeys in DuckyScript form (see DuckyScriptParser)
        /// </summary>
        public static Dictionary<string, string> GetDefaultHotkeyMappings()
        {
            return new Dictionary<string, string>
            {
                ["VolumeUp"] = "CTRL ALT PAGEUP",
                ["VolumeDown"] = "CTRL ALT PAGEDOWN",
                ["Mute"] = "CTRL ALT M",
                ["PlayPause"] = "CTRL ALT P",
                ["PreviousTrack"] = "CTRL ALT LEFT",
                ["NextTrack"] = "CTRL ALT RIGHT"
            };
        }

        /// <summary>
        /// The saved name for the IP, or the IP itself when none is saved; never null.
        /// </summary>
        public string GetDeviceFriendlyName(string ip)
        {
            if (ip != null && DeviceNames.TryGetValue(ip, out var name) && !string.IsNullOrWhiteSpace(name))
                return name;
            return ip ?? string.Empty;
        }

        /// <summary>
        /// Stores the name; isUserCustomized records whether later discoveries may replace it.
        /// </summary>
        public void SetDeviceFriendlyName(string ip, string name, bool isUserCustomized = true)
        {
            DeviceNames[ip] = name;
            CustomizedDeviceNames.Remove(ip);
            if (isUserCustomized)
                CustomizedDeviceNames.Add(ip);
        }

        /// <summary>
        /// Compares a discovered name with the stored one; a device with no stored name has not changed.
        /// </summary>
        public (bool nameChanged, string currentName, string discoveredName) CheckDeviceNameChanged(string ip, string discoveredName)
        {
            var currentName = GetDeviceFriendlyName(ip);
            bool changed = DeviceNames.ContainsKey(ip) && !string.IsNullOrEmpty(discoveredName)
                && !string.Equals(currentName, discoveredName, StringComparison.Ordinal);
            return (changed, currentName, discoveredName);
        }

        /// <summary>
        /// Takes the discovered name unless the user chose the stored one; returns whether it was taken.
        /// </summary>
        public bool TryUpdateDeviceNameFromDiscovery(string ip, string name)
        {
            if (string.IsNullOrEmpty(name) || CustomizedDeviceNames.Contains(ip))
                return false;
            SetDeviceFriendlyName(ip, name, isUserCustomized: false);
            return true;
        }

        public void UnhideDevice(string ip)
        {
            HiddenDevices.RemoveAll(d => d == ip);
        }

        /// <summary>
        /// The user's name for the source, else the name the speaker gives it.
        /// </summary>
        public string GetSourceFriendlyName(Source source)
        {
            if (SourceFriendlyNames.TryGetValue(source.SourceId ?? string.Empty, out var name) && !string.IsNullOrWhiteSpace(name))
                return name;
            return source.GetDefaultFriendlyName();
        }

        public bool IsSourceHidden(string sourceId)
        {
            return sourceId != null && HiddenSources.Contains(sourceId);
        }

        /// <summary>
        /// Hidden by id, or by a hidden id recorded for the same device and source type.
        /// </summary>
        public bool IsSourceHiddenStable(Source source)
        {
            return IsSourceHidden(source.SourceId) || HiddenSources.Any(id => IsSameSource(id, source));
        }

        /// <summary>
        /// Hides a shown source (recording its identifier) or shows a hidden one under every id it had.
        /// </summary>
        public void ToggleSourceVisibilityStable(Source source)
        {
            if (IsSourceHiddenStable(source))
            {
                HiddenSources.RemoveAll(id => id == source.SourceId || IsSameSource(id, source));
                return;
            }

            HiddenSources.Add(source.SourceId);
            if (!SourceIdentifiers.ContainsKey(source.SourceId))
            {
                SourceIdentifiers[source.SourceId] = new SourceIdentifier
                {
                    SourceId = source.SourceId,
                    SourceType = source.Type,
                    DeviceId = source.DeviceId,
                    FirstSeen = DateTime.Now,
                    LastSeen = DateTime.Now,
                    LastSourceId = source.SourceId
                };
            }
        }

        private bool IsSameSource(string sourceId, Source source)
        {
            return source.DeviceId != null
                && SourceIdentifiers.TryGetValue(sourceId, out var identifier)
                && identifier.DeviceId == source.DeviceId
                && identifier.SourceType == source.Type;
        }
    }
}
