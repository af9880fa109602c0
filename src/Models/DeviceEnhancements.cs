/*
 * Plain data classes carry speaker details between JSON replies, a local cache, saved preferences
 * and window layout, plus computed getters that turn nullable fields into display text. The
 * JSON-mapped types use Newtonsoft attributes to bind camelCase keys to PascalCase properties: the
 * two wrappers unwrap list replies sent under "devices" and "sources", and the error type reports
 * whether an "error" object was present. DeviceInfo is the central type, and almost all its fields
 * are nullable, so an absent key leaves a property null rather than producing a made-up value. Its
 * display getters supply fallbacks such as "Unknown Model", "Offline" or "Unknown" when data is
 * missing. SystemHealth matches ThermalState exactly, so null, other text or a case difference
 * such as "critical" all show the normal mark, and the Supports… flags return false when
 * DosFeatures is null. No type here holds behaviour beyond getters, so all shared state lives in
 * whoever creates, fills and keeps these instances.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ixteVia.Models
{
    /// <summary>
    /// Holds per-device preferences; it carries no JSON attributes, so Newtonsoft would map it by
    /// the property names as written. Both preferred values are nullable, so null means no stored
    /// preference, which stays distinct from a volume of 0 or an empty source name.
    /// </summary>
    public class DeviceSettings
    {
        /// <summary>
        /// No range is checked here, so a stored value can fall outside a device's MinVolume and
        /// MaxVolume, and any clamping has to happen where the value is applied.
        /// </summary>
        public int? PreferredVolume { get; set; }
        /// <summary>
        /// Holds whatever text the caller stores; nothing here checks it against a device's actual
        /// source list, so a stale name stays until replaced.
        /// </summary>
        public string? PreferredSource { get; set; }
        /// <summary>
        /// Initialized to an empty dictionary so callers can add entries without a null check.
        /// Values are typed object, so after a round trip through Newtonsoft.Json they come back as
        /// JSON tokens or widened primitives (an int stored as 5 reads back as a long 5), and
        /// callers must convert before casting.
        /// </summary>
        public Dictionary<string, object> CustomSettings { get; set; } = new();
    }

    /// <summary>
    /// Keeps a small snapshot of identity and firmware fields per device with a timestamp. Names
    /// differ from DeviceInfo (Serial here, SerialNumber there), and PowerRating and IsSystemLeader
    /// have no DeviceInfo counterpart, so filling this type from a reply needs an explicit
    /// field-by-field copy.
    /// </summary>
    public class DeviceInfoCache
    {
        /// <summary>
        /// The null! initializer only silences the nullable warning; the value is really null until
        /// assigned, so whoever creates an instance must set it before the entry is used as a key
        /// or compared.
        /// </summary>
        public string DeviceId { get; set; } = null!;
        /// <summary>
        /// Nullable like the fields below it, so a device that reported no system leaves this null
        /// rather than empty.
        /// </summary>
        public string? SystemId { get; set; }
        /// <summary>
        /// Null when the device is not grouped or the group was not known when the snapshot was
        /// taken.
        /// </summary>
        public string? GroupId { get; set; }
        public string? Model { get; set; }
        public string? Serial { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? PowerRating { get; set; }
        /// <summary>
        /// Three states: true, false, or null when leadership was never reported, so a test like ==
        /// true treats unknown as not leader.
        /// </summary>
        public bool? IsSystemLeader { get; set; }
        /// <summary>
        /// Set from local time when the object is constructed. Newtonsoft runs this initializer
        /// before it reads the JSON, so a stored entry with no "LastUpdated" key gets the load time
        /// and looks freshly updated. Comparing against DateTime.UtcNow instead of DateTime.Now
        /// would shift any age check by the local UTC offset.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Saved bounds of the main window plus one layout flag. A fresh instance has every bound at
    /// zero, so restoring from an unsaved instance would give a 0×0 window at the screen origin
    /// unless the caller checks for that first.
    /// </summary>
    public class WindowState
    {
        /// <summary>
        /// Screen coordinate of the left edge; can be negative on a multi-monitor layout where a
        /// display sits left of the primary one.
        /// </summary>
        public int Left { get; set; }
        public int Top { get; set; }
        /// <summary>
        /// Width and Height are stored as given, with no minimum, so a value of 0 passes through
        /// unchanged.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Defaults to false, so a new or unsaved state shows the sources panel expanded.
        /// </summary>
        public bool SourcesPanelCollapsed { get; set; }
    }

    /// <summary>
    /// Parses an error reply whose body holds an "error" object. A reply without that key, or with
    /// "error": null, leaves Error null and HasError false, so a normal reply can be read into this
    /// type first to test for failure.
    /// </summary>
    public class DevialetApiError
    {
        /// <summary>
        /// Example: {"error":{"code":"x","message":"y"}} sets Error with Code "x" and Message "y",
        /// and HasError becomes true.
        /// </summary>
        [JsonProperty("error")]
        public ErrorDetails? Error { get; set; }

        /// <summary>
        /// Newtonsoft serializes public get-only properties by default; the attribute keeps this
        /// derived flag out of any JSON written from this object.
        /// </summary>
        [JsonIgnore]
        public bool HasError => Error != null;

        /// <summary>
        /// Nested so its name cannot clash with other error shapes; all three members are optional
        /// in the reply.
        /// </summary>
        public class ErrorDetails
        {
            /// <summary>
            /// Defaults to empty, so a missing "code" key yields "" rather than null. An explicit
            /// "code": null in the JSON still overwrites the default with null, so checks should
            /// allow for both.
            /// </summary>
            [JsonProperty("code")]
            public string Code { get; set; } = string.Empty;

            /// <summary>
            /// Stays null when the reply has no message, so display code needs its own fallback
            /// text.
            /// </summary>
            [JsonProperty("message")]
            public string? Message { get; set; }

            /// <summary>
            /// Free-form extra data; Newtonsoft fills object values with JSON tokens, so nested
            /// objects arrive as token trees rather than typed models.
            /// </summary>
            [JsonProperty("details")]
            public Dictionary<string, object>? Details { get; set; }
        }
    }

    /// <summary>
    /// Unwraps a reply of the form {"devices":[...]} into a list of DeviceInfo.
    /// </summary>
    public class DeviceWrapper
    {
        /// <summary>
        /// Starts as an empty list, so a reply missing "devices" gives zero devices instead of
        /// null. Newtonsoft's default object creation reuses this existing list and appends to it,
        /// which gives the same result because a new wrapper's list is always empty. An explicit
        /// "devices": null still replaces it with null.
        /// </summary>
        [JsonProperty("devices")]
        public List<DeviceInfo> Devices { get; set; } = new();
    }

    /// <summary>
    /// Unwraps a reply of the form {"sources":[...]} and follows the same empty-list default as the
    /// device wrapper.
    /// </summary>
    public class SourcesWrapper
    {
        /// <summary>
        /// A missing "sources" key yields an empty list; an explicit null value sets the property
        /// to null.
        /// </summary>
        [JsonProperty("sources")]
        public List<Source> Sources { get; set; } = new();
    }

    /// <summary>
    /// Device information model representing a device's current state and configuration.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Gets or sets the unique identifier for the device.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; } = "";
        /// <summary>
        /// Defaults to empty, and DisplayName treats empty or null as no name. It then shows
        /// "Device " plus at most the first 8 characters of DeviceId and "...": DeviceId
        /// "abcdef123456" gives "Device abcdef12...", and a 3-character id "a1b" gives "Device
        /// a1b...". Math.Min keeps the slice in range for ids shorter than 8.
        /// </summary>
        [JsonProperty("deviceName")]
        public string DeviceName { get; set; } = "";
        /// <summary>
        /// Gets or sets the system identifier for grouped devices.
        /// </summary>
        [JsonProperty("systemId")]
        public string? SystemId { get; set; }
        /// <summary>
        /// Gets or sets the device serial number.
        /// </summary>
        [JsonProperty("serialNumber")]
        public string? SerialNumber { get; set; }
        /// <summary>
        /// Gets or sets the device model name.
        /// </summary>
        [JsonProperty("model")]
        public string? Model { get; set; }
        /// <summary>
        /// Gets or sets the firmware version.
        /// </summary>
        [JsonProperty("firmwareVersion")]
        public string? FirmwareVersion { get; set; }
        /// <summary>
        /// Gets or sets the hardware version.
        /// </summary>
        [JsonProperty("hardwareVersion")]
        public string? HardwareVersion { get; set; }
        /// <summary>
        /// Gets or sets the manufacturer name.
        /// </summary>
        [JsonProperty("manufacturerName")]
        public string? ManufacturerName { get; set; }
        /// <summary>
        /// Gets or sets the product family.
        /// </summary>
        [JsonProperty("productFamily")]
        public string? ProductFamily { get; set; }
        /// <summary>
        /// Gets or sets the product generation.
        /// </summary>
        [JsonProperty("productGeneration")]
        public string? ProductGeneration { get; set; }
        /// <summary>
        /// Gets or sets the device color.
        /// </summary>
        [JsonProperty("color")]
        public string? Color { get; set; }
        /// <summary>
        /// Gets or sets the bootloader version.
        /// </summary>
        [JsonProperty("bootloaderVersion")]
        public string? BootloaderVersion { get; set; }
        /// <summary>
        /// Gets or sets the DSP version.
        /// </summary>
        [JsonProperty("dspVersion")]
        public string? DspVersion { get; set; }
        /// <summary>
        /// Gets or sets the MCU version.
        /// </summary>
        [JsonProperty("mcuVersion")]
        public string? McuVersion { get; set; }
        /// <summary>
        /// Gets or sets the device IP address.
        /// </summary>
        [JsonProperty("ipAddress")]
        public string? IpAddress { get; set; }
        /// <summary>
        /// Gets or sets the device MAC address.
        /// </summary>
        [JsonProperty("macAddress")]
        public string? MacAddress { get; set; }
        /// <summary>
        /// Gets or sets the network connection status.
        /// </summary>
        [JsonProperty("networkStatus")]
        public string? NetworkStatus { get; set; }
        /// <summary>
        /// Gets or sets the connected WiFi SSID.
        /// </summary>
        [JsonProperty("wifiSsid")]
        public string? WifiSsid { get; set; }
        /// <summary>
        /// Gets or sets the WiFi signal strength.
        /// </summary>
        [JsonProperty("wifiSignalStrength")]
        public int? WifiSignalStrength { get; set; }
        /// <summary>
        /// Gets or sets the Ethernet connection status.
        /// </summary>
        [JsonProperty("ethernetStatus")]
        public string? EthernetStatus { get; set; }
        /// <summary>
        /// Gets or sets the Bluetooth MAC address.
        /// </summary>
        [JsonProperty("bluetoothAddress")]
        public string? BluetoothAddress { get; set; }
        /// <summary>
        /// Gets or sets the network latency.
        /// </summary>
        [JsonProperty("networkLatency")]
        public double? NetworkLatency { get; set; }
        /// <summary>
        /// Gets or sets the network bandwidth.
        /// </summary>
        [JsonProperty("bandwidth")]
        public long? Bandwidth { get; set; }
        /// <summary>
        /// Gets or sets the list of supported sample rates.
        /// </summary>
        [JsonProperty("supportedSampleRates")]
        public List<int>? SupportedSampleRates { get; set; }
        /// <summary>
        /// Gets or sets the list of supported audio formats.
        /// </summary>
        [JsonProperty("supportedFormats")]
        public List<string>? SupportedFormats { get; set; }
        /// <summary>
        /// Gets or sets the maximum volume level.
        /// </summary>
        [JsonProperty("maxVolume")]
        public int? MaxVolume { get; set; }
        /// <summary>
        /// Gets or sets the minimum volume level.
        /// </summary>
        [JsonProperty("minVolume")]
        public int? MinVolume { get; set; }
        /// <summary>
        /// Gets or sets the maximum supported sample rate.
        /// </summary>
        [JsonProperty("maxSampleRate")]
        public int? MaxSampleRate { get; set; }
        /// <summary>
        /// Gets or sets the audio bit depth.
        /// </summary>
        [JsonProperty("bitDepth")]
        public int? BitDepth { get; set; }
        /// <summary>
        /// Gets or sets the frequency response range.
        /// </summary>
        [JsonProperty("frequencyResponse")]
        public string? FrequencyResponse { get; set; }
        /// <summary>
        /// Gets or sets the Sound Pressure Level.
        /// </summary>
        [JsonProperty("spl")]
        public int? Spl { get; set; }
        /// <summary>
        /// Gets or sets the driver configuration information.
        /// </summary>
        [JsonProperty("drivers")]
        public List<DriverInfo>? Drivers { get; set; }
        /// <summary>
        /// Gets or sets the amplifier power.
        /// </summary>
        [JsonProperty("amplifierPower")]
        public int? AmplifierPower { get; set; }
        /// <summary>
        /// Gets or sets the input sensitivity.
        /// </summary>
        [JsonProperty("inputSensitivity")]
        public double? InputSensitivity { get; set; }
        /// <summary>
        /// Gets or sets the crossover frequencies.
        /// </summary>
        [JsonProperty("crossoverFrequencies")]
        public List<int>? CrossoverFrequencies { get; set; }
        /// <summary>
        /// Gets or sets the current device temperature.
        /// </summary>
        [JsonProperty("temperature")]
        public double? Temperature { get; set; }
        /// <summary>
        /// Gets or sets the current device power state.
        /// </summary>
        [JsonProperty("powerState")]
        public string? PowerState { get; set; }
        /// <summary>
        /// Gets or sets the last seen timestamp.
        /// </summary>
        [JsonProperty("lastSeen")]
        public DateTime? LastSeen { get; set; }
        /// <summary>
        /// Gets or sets the system uptime.
        /// </summary>
        [JsonProperty("uptime")]
        public TimeSpan? Uptime { get; set; }
        /// <summary>
        /// Gets or sets the CPU usage.
        /// </summary>
        [JsonProperty("cpuUsage")]
        public double? CpuUsage { get; set; }
        /// <summary>
        /// Gets or sets the memory usage.
        /// </summary>
        [JsonProperty("memoryUsage")]
        public double? MemoryUsage { get; set; }
        /// <summary>
        /// Gets or sets the storage usage.
        /// </summary>
        [JsonProperty("storageUsage")]
        public double? StorageUsage { get; set; }
        /// <summary>
        /// Gets or sets the battery level.
        /// </summary>
        [JsonProperty("batteryLevel")]
        public int? BatteryLevel { get; set; }
        /// <summary>
        /// Gets or sets the operating hours.
        /// </summary>
        [JsonProperty("operatingHours")]
        public double? OperatingHours { get; set; }
        /// <summary>
        /// Gets or sets the error count.
        /// </summary>
        [JsonProperty("errorCount")]
        public int? ErrorCount { get; set; }
        /// <summary>
        /// Gets or sets the last error code.
        /// </summary>
        [JsonProperty("lastErrorCode")]
        public string? LastErrorCode { get; set; }
        /// <summary>
        /// Gets or sets the thermal state.
        /// </summary>
        [JsonProperty("thermalState")]
        public string? ThermalState { get; set; }
        /// <summary>
        /// Gets or sets the room name configured for this device.
        /// </summary>
        [JsonProperty("room")]
        public string? Room { get; set; }
        /// <summary>
        /// Gets or sets the group ID for multi-room configurations.
        /// </summary>
        [JsonProperty("groupId")]
        public string? GroupId { get; set; }
        /// <summary>
        /// Gets or sets the stereo pairing status and information.
        /// </summary>
        [JsonProperty("stereoPair")]
        public StereoPairInfo? StereoPair { get; set; }
        /// <summary>
        /// Gets or sets the room compensation settings.
        /// </summary>
        [JsonProperty("roomCompensation")]
        public bool? RoomCompensation { get; set; }
        /// <summary>
        /// Gets or sets whether night mode is enabled.
        /// </summary>
        [JsonProperty("nightMode")]
        public bool? NightMode { get; set; }
        /// <summary>
        /// Gets or sets whether auto-standby is enabled.
        /// </summary>
        [JsonProperty("autoStandby")]
        public bool? AutoStandby { get; set; }
        /// <summary>
        /// Gets or sets the auto-standby timeout.
        /// </summary>
        [JsonProperty("standbyTimeout")]
        public int? StandbyTimeout { get; set; }
        /// <summary>
        /// Gets or sets the LED brightness level.
        /// </summary>
        [JsonProperty("ledBrightness")]
        public int? LedBrightness { get; set; }
        /// <summary>
        /// Gets or sets the display timeout.
        /// </summary>
        [JsonProperty("displayTimeout")]
        public int? DisplayTimeout { get; set; }
        /// <summary>
        /// Gets or sets the timezone setting.
        /// </summary>
        [JsonProperty("timezone")]
        public string? Timezone { get; set; }
        /// <summary>
        /// Gets or sets the language setting.
        /// </summary>
        [JsonProperty("language")]
        public string? Language { get; set; }
        /// <summary>
        /// Gets or sets the list of supported streaming protocols.
        /// </summary>
        [JsonProperty("supportedProtocols")]
        public List<string>? SupportedProtocols { get; set; }
        /// <summary>
        /// Gets or sets the AirPlay service name.
        /// </summary>
        [JsonProperty("airplayName")]
        public string? AirplayName { get; set; }
        /// <summary>
        /// Gets or sets the Spotify Connect service name.
        /// </summary>
        [JsonProperty("spotifyConnectName")]
        public string? SpotifyConnectName { get; set; }
        /// <summary>
        /// Gets or sets the Bluetooth service name.
        /// </summary>
        [JsonProperty("bluetoothName")]
        public string? BluetoothName { get; set; }
        /// <summary>
        /// Gets or sets the DLNA service name.
        /// </summary>
        [JsonProperty("dlnaName")]
        public string? DlnaName { get; set; }
        /// <summary>
        /// Gets or sets the current streaming quality setting.
        /// </summary>
        [JsonProperty("streamingQuality")]
        public string? StreamingQuality { get; set; }
        /// <summary>
        /// Gets or sets the device dimensions.
        /// </summary>
        [JsonProperty("dimensions")]
        public DeviceDimensions? Dimensions { get; set; }
        /// <summary>
        /// Gets or sets the device weight.
        /// </summary>
        [JsonProperty("weight")]
        public double? Weight { get; set; }
        /// <summary>
        /// Gets or sets the device mounting type.
        /// </summary>
        [JsonProperty("mountingType")]
        public string? MountingType { get; set; }
        /// <summary>
        /// Gets or sets the device finish/material.
        /// </summary>
        [JsonProperty("finish")]
        public string? Finish { get; set; }
        /// <summary>
        /// Gets or sets the warranty status.
        /// </summary>
        [JsonProperty("warrantyStatus")]
        public string? WarrantyStatus { get; set; }
        /// <summary>
        /// Gets or sets the warranty expiration date.
        /// </summary>
        [JsonProperty("warrantyExpiration")]
        public DateTime? WarrantyExpiration { get; set; }
        /// <summary>
        /// Gets or sets the last service date.
        /// </summary>
        [JsonProperty("lastServiceDate")]
        public DateTime? LastServiceDate { get; set; }
        /// <summary>
        /// Gets or sets the device registration date.
        /// </summary>
        [JsonProperty("registrationDate")]
        public DateTime? RegistrationDate { get; set; }
        /// <summary>
        /// Gets or sets the purchase date.
        /// </summary>
        [JsonProperty("purchaseDate")]
        public DateTime? PurchaseDate { get; set; }
        /// <summary>
        /// Gets or sets the list of device capabilities.
        /// </summary>
        [JsonProperty("capabilities")]
        public List<string>? Capabilities { get; set; }
        /// <summary>
        /// Gets or sets whether the device is considered online.
        /// </summary>
        [JsonProperty("isOnline")]
        public bool IsOnline { get; set; }
        /// <summary>
        /// Gets or sets the list of certifications.
        /// </summary>
        [JsonProperty("certifications")]
        public List<string>? Certifications { get; set; }
        /// <summary>
        /// Gets or sets the country/region code.
        /// </summary>
        [JsonProperty("country")]
        public string? Country { get; set; }
        /// <summary>
        /// Gets or sets the region where the device is sold.
        /// </summary>
        [JsonProperty("region")]
        public string? Region { get; set; }
        /// <summary>
        /// Gets or sets the DOS version string.
        /// </summary>
        [JsonProperty("dosVersion")]
        public string? DosVersion { get; set; }
        /// <summary>
        /// Gets or sets the list of supported DOS features.
        /// </summary>
        [JsonProperty("dosFeatures")]
        public List<string>? DosFeatures { get; set; }
        /// <summary>
        /// Gets or sets the equalizer capabilities supported by this device.
        /// </summary>
        [JsonProperty("equalizerCapabilities")]
        public EqualizerCapabilities? EqualizerCapabilities { get; set; }
        /// <summary>
        /// Gets or sets the stream sensing capabilities.
        /// </summary>
        [JsonProperty("streamSensingCapabilities")]
        public StreamSensingCapabilities? StreamSensingCapabilities { get; set; }

        // Helper properties for UI display
        /// <summary>
        /// Gets a user-friendly device name for display.
        /// </summary>
        public string DisplayName =>
            !string.IsNullOrEmpty(DeviceName) ? DeviceName : $"Device {DeviceId[..Math.Min(8, DeviceId.Length)]}...";
        /// <summary>
        /// Gets a user-friendly model name for display.
        /// </summary>
        public string ModelDisplay => !string.IsNullOrEmpty(Model) ? Model : "Unknown Model";
        /// <summary>
        /// Gets a user-friendly status for display.
        /// </summary>
        public string StatusDisplay => IsOnline ? "Online" : "Offline";
        /// <summary>
        /// Gets a user-friendly firmware version for display.
        /// </summary>
        public string FirmwareDisplay => !string.IsNullOrEmpty(FirmwareVersion) ? FirmwareVersion : "Unknown";
        /// <summary>
        /// Gets a user-friendly full model name including family and generation.
        /// </summary>
        public string FullModelName => $"{ProductFamily} {Model} {ProductGeneration}".Trim();
        /// <summary>
        /// Gets a user-friendly network connection summary.
        /// </summary>
        public string NetworkInfo => $"{IpAddress} ({(WifiSsid ?? "Ethernet")})";
        /// <summary>
        /// Gets a user-friendly system health summary.
        /// </summary>
        public string SystemHealth => ThermalState switch
        {
            "Critical" => "⚠️ Critical",
            "Warning" => "⚠️ Warning",
            _ => "✅ Normal"
        };

        // Convenience properties for DOS feature support
        /// <summary>
        /// Gets whether the device supports room sensing/stream sensing.
        /// </summary>
        public bool SupportsStreamSensing => DosFeatures?.Contains("StreamSensing") == true;
        /// <summary>
        /// Gets whether the device supports advanced equalizer features.
        /// </summary>
        public bool SupportsAdvancedEQ => DosFeatures?.Contains("AdvancedEqualizer") == true;
        /// <summary>
        /// Gets whether the device supports spatial audio features.
        /// </summary>
        public bool SupportsSpatialAudio => DosFeatures?.Contains("SpatialAudio") == true;
        /// <summary>
        /// Gets whether the device supports adaptive EQ.
        /// </summary>
        public bool SupportsAdaptiveEQ => DosFeatures?.Contains("AdaptiveEqualizer") == true;
    }
}
