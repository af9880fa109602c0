/*
 * Holds the data shapes that Newtonsoft.Json fills from the speakers' JSON replies. Each
 * JsonProperty attribute ties a C# property to one JSON key, so renaming a property leaves the
 * wire format alone. CurrentSourceState nests Metadata, SourceInfo, StreamInfo, StreamSensingData
 * and AudioQualityInfo, and its computed getters turn them into button states and display text
 * without storing anything of their own. Values set in initializers stay whenever a key is missing
 * from a reply, so some fields are never null even on sparse input. DevialetApiException carries
 * an API error code and its details to callers. SourceIdentifier and LogEntry have no JSON
 * attributes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ixteVia.Models
{
    #region API Response Models

    /// <summary>
    /// Device API response for /devices/current - Based on real device data
    /// </summary>
    public class DeviceApiResponse
    {
        /// <summary>
        /// Initialized to an empty string, so DeviceId and DeviceName are non-null even when the
        /// reply omits them; every other JSON field below stays null when absent.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; } = "";

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; } = "";

        [JsonProperty("groupId")]
        public string? GroupId { get; set; }

        [JsonProperty("systemId")]
        public string? SystemId { get; set; }

        [JsonProperty("model")]
        public string? Model { get; set; }

        /// <summary>
        /// Nested object that is null when the key is missing, so read it as Release?.Version.
        /// </summary>
        [JsonProperty("release")]
        public DeviceRelease? Release { get; set; }

        [JsonProperty("role")]
        public string? Role { get; set; }

        [JsonProperty("serial")]
        public string? Serial { get; set; }

        /// <summary>
        /// Null rather than empty when the reply has no such key; check it before enumerating.
        /// </summary>
        [JsonProperty("availableFeatures")]
        public List<string>? AvailableFeatures { get; set; }

        [JsonProperty("firmwareFamily")]
        public string? FirmwareFamily { get; set; }

        [JsonProperty("installationId")]
        public string? InstallationId { get; set; }

        [JsonProperty("ipControlVersion")]
        public string? IpControlVersion { get; set; }

        /// <summary>
        /// Nullable, so an absent flag stays distinct from an explicit false.
        /// </summary>
        [JsonProperty("isSystemLeader")]
        public bool? IsSystemLeader { get; set; }

        [JsonProperty("modelFamily")]
        public string? ModelFamily { get; set; }

        [JsonProperty("powerRating")]
        public string? PowerRating { get; set; }

        [JsonProperty("setupState")]
        public string? SetupState { get; set; }

        // Computed properties
        public string? IpAddress { get; set; } // Will be set during discovery
        /// <summary>
        /// Has no JsonProperty and is set from the local clock when the object is constructed,
        /// which during deserialization is the moment the reply is parsed.
        /// </summary>
        public DateTime LastQueried { get; set; } = DateTime.Now;
        /// <summary>
        /// Defaults to true on every new instance, and nothing in this class sets it to false.
        /// </summary>
        public bool IsOnline { get; set; } = true; // Assume online since we got a response
    }

    /// <summary>
    /// Device release information
    /// </summary>
    public class DeviceRelease
    {
        [JsonProperty("buildType")]
        public string? BuildType { get; set; }

        [JsonProperty("canonicalVersion")]
        public string? CanonicalVersion { get; set; }

        /// <summary>
        /// An empty string rather than null when absent, while BuildType and CanonicalVersion stay
        /// null.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "";
    }

    /// <summary>
    /// System information for /groups/current/system
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// SystemId defaults to empty; the other fields stay null when the reply lacks them.
        /// </summary>
        [JsonProperty("systemId")]
        public string SystemId { get; set; } = "";

        [JsonProperty("systemName")]
        public string? SystemName { get; set; }

        [JsonProperty("systemType")]
        public string? SystemType { get; set; }

        /// <summary>
        /// Each entry is a SystemDevice; the list is null when the reply has no devices key.
        /// </summary>
        [JsonProperty("devices")]
        public List<SystemDevice>? Devices { get; set; }

        [JsonProperty("availableFeatures")]
        public List<string>? AvailableFeatures { get; set; }

        [JsonProperty("groupId")]
        public string? GroupId { get; set; }

        /// <summary>
        /// Nullable, so a missing flag is not read as false.
        /// </summary>
        [JsonProperty("isGroupLeader")]
        public bool? IsGroupLeader { get; set; }
    }

    /// <summary>
    /// Device within a system
    /// </summary>
    public class SystemDevice
    {
        /// <summary>
        /// Only DeviceId is guaranteed non-null; the name, leader flag, role and serial may all be
        /// null.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; } = "";

        [JsonProperty("deviceName")]
        public string? DeviceName { get; set; }

        [JsonProperty("isSystemLeader")]
        public bool? IsSystemLeader { get; set; }

        [JsonProperty("role")]
        public string? Role { get; set; }

        [JsonProperty("serial")]
        public string? Serial { get; set; }
    }

    /// <summary>
    /// Driver information for device configuration
    /// </summary>
    public class DriverInfo
    {
        [JsonProperty("type")]
        public string? Type { get; set; } // e.g., "FullRange", "Woofer", "Tweeter"

        [JsonProperty("size")]
        public double? Size { get; set; } // Size in cm

        [JsonProperty("material")]
        public string? Material { get; set; } // e.g., "Ceramic", "Fabric", "Aluminum"

        [JsonProperty("power")]
        public int? Power { get; set; } // Power rating in watts
    }

    /// <summary>
    /// Device dimensions
    /// </summary>
    public class DeviceDimensions
    {
        /// <summary>
        /// All three are optional doubles, so an absent key leaves null rather than zero and a
        /// missing size is not shown as 0.
        /// </summary>
        [JsonProperty("height")]
        public double? Height { get; set; } // in centimeters

        [JsonProperty("width")]
        public double? Width { get; set; } // in centimeters

        [JsonProperty("depth")]
        public double? Depth { get; set; } // in centimeters
    }

    /// <summary>
    /// Stereo pair information
    /// </summary>
    public class StereoPairInfo
    {
        /// <summary>
        /// Non-nullable with a false default, so a reply without the key reads as not paired.
        /// </summary>
        [JsonProperty("isPaired")]
        public bool IsPaired { get; set; } = false;

        [JsonProperty("pairRole")]
        public string? PairRole { get; set; } // "Left" or "Right"

        /// <summary>
        /// Null when the reply omits it.
        /// </summary>
        [JsonProperty("partnerId")]
        public string? PartnerId { get; set; }

        [JsonProperty("partnerName")]
        public string? PartnerName { get; set; }
    }

    /// <summary>
    /// PhantomOJ Hi-Res Sources Format - Matches actual API
    /// </summary>
    public class Sources
    {
        /// <summary>
        /// Starts as an empty list, so enumeration works when the reply has no sources key.
        /// </summary>
        [JsonProperty("sources")]
        public List<Source> Items { get; set; } = new List<Source>(); // Direct array instead of nested
    }

    /// <summary>
    /// PhantomOJ Hi-Res Inputs/Sources Format - Based on real data structure
    /// </summary>
    public class Source
    {
        [JsonProperty("deviceId")]
        public string? DeviceId { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// SourceId and Type default to empty strings, while DeviceId and Name stay null when
        /// absent.
        /// </summary>
        [JsonProperty("sourceId")]
        public string SourceId { get; set; } = string.Empty;

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Gets a user-friendly display name for this source
        /// </summary>
        public string GetDefaultFriendlyName()
        {
            // A non-empty Name is returned as is, so a label the device supplies is never
            // reformatted.
            if (!string.IsNullOrEmpty(Name))
                return Name;

            // Convert common source types to friendly names
            if (!string.IsNullOrEmpty(Type))
            {
                // Underscores become spaces before casing; for example "OPTICAL_INPUT" becomes
                // "OPTICAL INPUT".
                var friendlyName = Type.Replace("_", " ");
                // Lower-casing first matters because ToTitleCase leaves all-caps words unchanged:
                // "OPTICAL INPUT" becomes "optical input" and then "Optical Input". Casing follows
                // the current culture's rules.
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(friendlyName.ToLower());
            }

            // Reached only when both Name and Type are null or empty, because Type defaults to
            // empty and a reply lacking both keys ends up here.
            return "Unknown Source";
        }
    }

    /// <summary>
    /// PhantomOJ Hi-Res Metadata Format - Based on real data structure
    /// </summary>
    public class Metadata
    {
        /// <summary>
        /// Every field is nullable and an absent key leaves null, so don't treat a missing Duration
        /// or Position as zero.
        /// </summary>
        [JsonProperty("title")]
        public string? Title { get; set; }

        [JsonProperty("artist")]
        public string? Artist { get; set; }

        [JsonProperty("album")]
        public string? Album { get; set; }

        [JsonProperty("duration")]
        public int? Duration { get; set; } // In seconds

        [JsonProperty("position")]
        public int? Position { get; set; } // In seconds

        [JsonProperty("trackNumber")]
        public int? TrackNumber { get; set; }

        /// <summary>
        /// Stored as text; nothing in this class fetches or checks it.
        /// </summary>
        [JsonProperty("coverArtUrl")]
        public string? CoverArtUrl { get; set; }

        [JsonProperty("genre")]
        public string? Genre { get; set; }

        [JsonProperty("year")]
        public int? Year { get; set; }

        [JsonProperty("bitRate")]
        public int? BitRate { get; set; }

        [JsonProperty("sampleRate")]
        public int? SampleRate { get; set; }

        [JsonProperty("bitDepth")]
        public int? BitDepth { get; set; }

        [JsonProperty("codec")]
        public string? Codec { get; set; }

        [JsonProperty("partnerName")]
        public string? PartnerName { get; set; }

        /// <summary>
        /// Kept separate from CoverArtUrl; an absent key gives null, not false.
        /// </summary>
        [JsonProperty("coverArtDataPresent")]
        public bool? CoverArtDataPresent { get; set; }

        [JsonProperty("mediaType")]
        public string? MediaType { get; set; }
    }

    /// <summary>
    /// Volume Information from Hi-Res API
    /// </summary>
    public class VolumeInfo
    {
        /// <summary>
        /// CurrentVolume and Volume read and write the same value, so either JSON key fills it.
        /// When a reply carries both keys, the one Newtonsoft reads last wins.
        /// </summary>
        [JsonProperty("currentVolume")]
        public int CurrentVolume { get; set; }

        /// <summary>
        /// Alias of CurrentVolume with its own JSON name, so serializing writes both keys with the
        /// same value.
        /// </summary>
        [JsonProperty("volume")]
        public int Volume
        {
            get => CurrentVolume;
            set => CurrentVolume = value;
        }

        /// <summary>
        /// Null when the device reports no bounds; nothing here clamps CurrentVolume to them.
        /// </summary>
        [JsonProperty("minVolume")]
        public int? MinVolume { get; set; }

        [JsonProperty("maxVolume")]
        public int? MaxVolume { get; set; }

        /// <summary>
        /// Nullable, so an unknown mute state is not read as unmuted.
        /// </summary>
        [JsonProperty("isMuted")]
        public bool? IsMuted { get; set; }
    }

    /// <summary>
    /// Stream Sensing - Automatic audio analysis and optimization
    /// </summary>
    public class StreamSensingData
    {
        /// <summary>
        /// Defaults to false, so a sensing object without this key reads as disabled.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Stays "Automatic" when the key is absent. CurrentSourceState.StreamSensingMode returns
        /// "Off" only when the whole sensing object is missing.
        /// </summary>
        [JsonProperty("currentMode")]
        public string CurrentMode { get; set; } = "Automatic"; // "Off", "Manual", "Automatic"

        [JsonProperty("detectedContentType")]
        public string? DetectedContentType { get; set; } // "Music", "Movie", "News", "Game", etc.

        [JsonProperty("sampleRate")]
        public int? SampleRate { get; set; }

        [JsonProperty("bitDepth")]
        public int? BitDepth { get; set; }

        [JsonProperty("channelCount")]
        public int? ChannelCount { get; set; }

        [JsonProperty("dynamicRange")]
        public double? DynamicRange { get; set; } // In dB

        [JsonProperty("peakLevel")]
        public double? PeakLevel { get; set; } // In dB

        [JsonProperty("signalToNoiseRatio")]
        public double? SignalToNoiseRatio { get; set; } // In dB

        [JsonProperty("isSurround")]
        public bool IsSurround { get; set; }

        [JsonProperty("hasDialogue")]
        public bool HasDialogue { get; set; }

        [JsonProperty("musicGenre")]
        public string? MusicGenre { get; set; }

        /// <summary>
        /// Null rather than empty when absent.
        /// </summary>
        [JsonProperty("contentTags")]
        public List<string>? ContentTags { get; set; }

        [JsonProperty("recommendedPreset")]
        public string? RecommendedPreset { get; set; }

        [JsonProperty("recommendedVolume")]
        public int? RecommendedVolume { get; set; }

        /// <summary>
        /// Values are whatever Newtonsoft produces for untyped JSON, such as primitives or JObject
        /// and JArray tokens, so cast with care.
        /// </summary>
        [JsonProperty("adaptiveSettings")]
        public Dictionary<string, object>? AdaptiveSettings { get; set; }
    }

    /// <summary>
    /// Equalizer Capabilities - DSP equalization capabilities
    /// </summary>
    public class EqualizerCapabilities
    {
        /// <summary>
        /// Null when the reply lists no frequencies; the fields below keep their initializer values
        /// when their keys are missing.
        /// </summary>
        [JsonProperty("supportedFrequencies")]
        public List<int>? SupportedFrequencies { get; set; }

        /// <summary>
        /// Ten bands and a gain range of -12 to +12 dB hold unless the reply supplies other values.
        /// </summary>
        [JsonProperty("maxBands")]
        public int MaxBands { get; set; } = 10;

        [JsonProperty("minGain")]
        public double MinGain { get; set; } = -12.0; // dB

        [JsonProperty("maxGain")]
        public double MaxGain { get; set; } = 12.0; // dB

        /// <summary>
        /// Both flags default to true, so a sparse reply reports presets and custom curves as
        /// supported.
        /// </summary>
        [JsonProperty("hasPresets")]
        public bool HasPresets { get; set; } = true;

        [JsonProperty("supportsCustomCurves")]
        public bool SupportsCustomCurves { get; set; } = true;
    }

    /// <summary>
    /// Stream Sensing Capabilities - Automatic audio optimization capabilities
    /// </summary>
    public class StreamSensingCapabilities
    {
        /// <summary>
        /// All the booleans here default to false, so missing keys read as unsupported;
        /// SupportedModes is null when absent.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("supportedModes")]
        public List<string>? SupportedModes { get; set; }

        [JsonProperty("realTimeAnalysis")]
        public bool RealTimeAnalysis { get; set; }

        [JsonProperty("contentDetection")]
        public bool ContentDetection { get; set; }

        [JsonProperty("adaptiveOptimization")]
        public bool AdaptiveOptimization { get; set; }
    }

    /// <summary>
    /// Audio Quality Information - High-resolution audio format details
    /// </summary>
    public class AudioQualityInfo
    {
        /// <summary>
        /// SampleRate and BitDepth are non-nullable and read 0 when absent. CurrentSourceState's
        /// HasHighQualityAudio and QualityDisplayText consume them.
        /// </summary>
        [JsonProperty("sampleRate")]
        public int SampleRate { get; set; }

        [JsonProperty("bitDepth")]
        public int BitDepth { get; set; }

        [JsonProperty("codec")]
        public string? Codec { get; set; }

        [JsonProperty("bitrate")]
        public int? Bitrate { get; set; }

        /// <summary>
        /// Taken exactly as sent; nothing here derives these flags from the rate or depth.
        /// </summary>
        [JsonProperty("isLossless")]
        public bool IsLossless { get; set; }

        [JsonProperty("isHighRes")]
        public bool IsHighRes { get; set; }
    }

    /// <summary>
    /// Source Information Container - Actual API format
    /// </summary>
    public class SourceInfo
    {
        /// <summary>
        /// SourceId and Type default to empty strings, so CurrentSourceState's Source?.Type check
        /// sees an empty string rather than null when only that key is missing.
        /// </summary>
        [JsonProperty("deviceId")]
        public string? DeviceId { get; set; } // Source device ID for multiroom

        [JsonProperty("sourceId")]
        public string SourceId { get; set; } = ""; // AirPlayReceiver, Analog, Spotify, etc.

        [JsonProperty("type")]
        public string Type { get; set; } = ""; // AirPlayReceiver, Analog, etc.
    }

    /// <summary>
    /// Stream Configuration Information
    /// </summary>
    public class StreamInfo
    {
        /// <summary>
        /// Defaults to false; when it is true, CanPlay in CurrentSourceState returns true early.
        /// </summary>
        [JsonProperty("supported")]
        public bool Supported { get; set; }

        /// <summary>
        /// The JSON key here is samplingRate, unlike the sampleRate key used in Metadata and
        /// AudioQualityInfo.
        /// </summary>
        [JsonProperty("samplingRate")]
        public int? SamplingRate { get; set; }

        [JsonProperty("bitDepth")]
        public int? BitDepth { get; set; }

        [JsonProperty("codec")]
        public string? Codec { get; set; }

        [JsonProperty("bitRate")]
        public int? BitRate { get; set; }

        /// <summary>
        /// A string, not a number, unlike ChannelCount in StreamSensingData.
        /// </summary>
        [JsonProperty("channels")]
        public string? Channels { get; set; }

        [JsonProperty("lossless")]
        public bool? Lossless { get; set; }

        /// <summary>
        /// Read-only alias of SamplingRate with no setter, so JSON never fills it directly; it
        /// always mirrors SamplingRate.
        /// </summary>
        public int? SampleRate => SamplingRate;
    }

    /// <summary>
    /// Current Source State from contentGraph/nodes/current
    /// </summary>
    public class CurrentSourceState
    {
        /// <summary>
        /// Every nested part is nullable, and the computed getters below guard each one with ?. or
        /// null checks.
        /// </summary>
        [JsonProperty("metadata")]
        public Metadata? Metadata { get; set; }

        /// <summary>
        /// Drives every Can* getter. When the list is non-null, membership alone decides, using a
        /// case-sensitive match. An empty list makes all of them false instead of falling back.
        /// </summary>
        [JsonProperty("availableOperations")]
        public List<string>? AvailableOperations { get; set; }

        [JsonProperty("muteState")]
        public string? MuteState { get; set; }

        /// <summary>
        /// Defaults to empty, which IsStopped counts as stopped.
        /// </summary>
        [JsonProperty("playingState")]
        public string PlayingState { get; set; } = "";

        /// <summary>
        /// Its Type feeds the substring checks in CanPlay, CanNext and CanPrevious.
        /// </summary>
        [JsonProperty("source")]
        public SourceInfo? Source { get; set; }

        [JsonProperty("streamInfo")]
        public StreamInfo? StreamInfo { get; set; }

        [JsonProperty("streamLock")]
        public bool? StreamLock { get; set; }

        [JsonProperty("peerDeviceName")]
        public string? PeerDeviceName { get; set; } // For multiroom sources

        [JsonProperty("streamSensing")]
        public StreamSensingData? StreamSensing { get; set; } // Automatic audio analysis

        [JsonProperty("audioQuality")]
        public AudioQualityInfo? AudioQuality { get; set; } // Audio format and quality details

        /// <summary>
        /// Gets a computed value indicating whether playback control is available
        /// </summary>
        public bool CanPlay
        {
            // Without an operation list, every fallback branch returns true, including the last
            // line. For example, "playing" with an unrecognised source type still gives true.
            get
            {
                // For PhantomOJ Hi-Res, use the actual availableOperations if present
                if (AvailableOperations != null)
                    return AvailableOperations.Contains("play");

                // Fallback: determine based on playing state and source type
                if (IsPaused || IsStopped)
                    return true;
                // StreamInfo may be null, and ?? false keeps a missing object from counting as
                // supported.
                if (StreamInfo?.Supported ?? false)
                    return true;
                // Lower-cased so the substring checks ignore case; a null Source or Type gives
                // null, and the check is skipped.
                var sourceType = Source?.Type?.ToLower();
                if (!string.IsNullOrEmpty(sourceType) && (sourceType.Contains("spotify") ||
                    sourceType.Contains("stream") || sourceType.Contains("airplay") || sourceType.Contains("upnp")))
                    return true;

                return true; // Default to allowing play for most sources
            }
        }

        /// <summary>
        /// Gets a computed value indicating whether pause control is available
        /// </summary>
        public bool CanPause
        {
            // Without an operation list, only the "playing" state allows pause, so paused, stopped
            // or empty states give false.
            get
            {
                // For PhantomOJ Hi-Res, use the actual availableOperations if present
                if (AvailableOperations != null)
                    return AvailableOperations.Contains("pause");

                // Fallback: can only pause when playing
                return IsPlaying;
            }
        }

        /// <summary>
        /// Gets a computed value indicating whether stop control is available
        /// </summary>
        public bool CanStop
        {
            // The fallback allows stop from playing or paused, so an empty or "stopped" state
            // gives false.
            get
            {
                // For PhantomOJ Hi-Res, use the actual availableOperations if present
                if (AvailableOperations != null)
                    return AvailableOperations.Contains("stop");

                // Fallback: can stop when playing or paused
                return IsPlaying || IsPaused;
            }
        }

        /// <summary>
        /// Gets a computed value indicating whether next track control is available
        /// </summary>
        public bool CanNext
        {
            // Either "next" or "skipNext" in the list enables it, so both operation names are
            // accepted.
            get
            {
                // For PhantomOJ Hi-Res, use the actual availableOperations if present
                if (AvailableOperations != null)
                    return AvailableOperations.Contains("next") || AvailableOperations.Contains("skipNext");

                // Fallback: determine based on source type
                var sourceType = Source?.Type?.ToLower();
                // The fallback is true only when the lower-cased type contains one of four
                // substrings; for example "Analog" becomes "analog", matches none, and gives
                // false.
                return !string.IsNullOrEmpty(sourceType) && (sourceType.Contains("spotify") || sourceType.Contains("stream") ||
                       sourceType.Contains("airplay") || sourceType.Contains("upnp"));
            }
        }

        /// <summary>
        /// Gets a computed value indicating whether previous track control is available
        /// </summary>
        public bool CanPrevious
        {
            // Mirrors CanNext, accepting either "previous" or "skipPrevious".
            get
            {
                // For PhantomOJ Hi-Res, use the actual availableOperations if present
                if (AvailableOperations != null)
                    return AvailableOperations.Contains("previous") || AvailableOperations.Contains("skipPrevious");

                // Fallback: determine based on source type
                var sourceType = Source?.Type?.ToLower();
                // Uses the same substring list as CanNext and CanPlay; change all three together
                // to keep the controls consistent.
                return !string.IsNullOrEmpty(sourceType) && (sourceType.Contains("spotify") || sourceType.Contains("stream") ||
                       sourceType.Contains("airplay") || sourceType.Contains("upnp"));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current playback state is playing
        /// </summary>
        public bool IsPlaying => PlayingState?.ToLower() == "playing";

        /// <summary>
        /// Gets a value indicating whether the current playback state is paused
        /// </summary>
        public bool IsPaused => PlayingState?.ToLower() == "paused";

        /// <summary>
        /// Gets a value indicating whether the current playback state is stopped
        /// </summary>
        public bool IsStopped => PlayingState?.ToLower() == "stopped" || string.IsNullOrEmpty(PlayingState);

        /// <summary>
        /// Gets a value indicating whether high-quality audio is available
        /// </summary>
        public bool HasHighQualityAudio => AudioQuality?.SampleRate >= 44100 && AudioQuality?.BitDepth >= 16;

        /// <summary>
        /// Gets a formatted string describing the audio quality
        /// </summary>
        public string QualityDisplayText
        {
            // Shows the rate in kHz to one decimal and the depth in bits; for example 44100 and 16
            // give "44.1kHz/16bit", and 96000 and 24 give "96.0kHz/24bit".
            get
            {
                // A null AudioQuality yields "Unknown" instead of throwing.
                if (AudioQuality == null) return "Unknown";
                // Dividing by 1000.0 forces floating-point division, so 44100 keeps its fraction.
                // F1 follows the current culture, so some locales show a comma. A rate and depth
                // left at 0 show "0.0kHz/0bit".
                return $"{AudioQuality.SampleRate / 1000.0:F1}kHz/{AudioQuality.BitDepth}bit";
            }
        }

        /// <summary>
        /// Gets whether Stream Sensing is currently active
        /// </summary>
        public bool StreamSensingActive => StreamSensing?.Enabled ?? false;

        /// <summary>
        /// Gets the current Stream Sensing mode
        /// </summary>
        public string StreamSensingMode => StreamSensing?.CurrentMode ?? "Off";
    }

    /// <summary>
    /// Devialet API Exception for handling API-specific errors
    /// </summary>
    public class DevialetApiException : Exception
    {
        /// <summary>
        /// Gets the error code returned by the API
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// Gets additional error details if available
        /// </summary>
        public Dictionary<string, object>? ErrorDetails { get; }

        /// <summary>
        /// Initializes a new instance of the DevialetApiException class
        /// </summary>
        /// <param name="errorCode">Error code from the API</param>
        /// <param name="message">Human-readable error message</param>
        /// <param name="details">Additional error details</param>
        public DevialetApiException(string errorCode, string? message = null, Dictionary<string, object>? details = null)
            : base(message ?? $"Devialet API Error: {errorCode}")
        {
            // Keeps the raw code apart from the message, which falls back to default text built
            // from the code when message is null.
            ErrorCode = errorCode;
            // May be null, so check it before reading details.
            ErrorDetails = details;
        }

        /// <summary>
        /// Initializes a new instance with API error details
        /// </summary>
        /// <param name="errorDetails">API error details</param>
        public DevialetApiException(DevialetApiError.ErrorDetails errorDetails)
            : base(errorDetails.Message ?? $"Devialet API Error: {errorDetails.Code}")
        {
            // Takes Code, Message and Details from the given object; a null Message falls back to
            // the same default text the other constructor uses.
            ErrorCode = errorDetails.Code;
            ErrorDetails = errorDetails.Details;
        }
    }

    /// <summary>
    /// Source identification information stored as metadata for reliability
    /// </summary>
    public class SourceIdentifier
    {
        /// <summary>
        /// Gets or sets the source ID (e.g., "Bluetooth", "Spotify", "Wifi")
        /// </summary>
        public string SourceId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the source type (e.g., "Bluetooth", "Spotify", "Wifi")
        /// </summary>
        public string SourceType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the device ID this source belongs to
        /// </summary>
        public string? DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the device IP address
        /// </summary>
        public string? DeviceIp { get; set; }

        /// <summary>
        /// Gets or sets the device model name
        /// </summary>
        public string? DeviceModel { get; set; }

        /// <summary>
        /// Gets or sets when this source was first seen
        /// </summary>
        public DateTime FirstSeen { get; set; }

        /// <summary>
        /// Gets or sets when this source was last seen
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Gets or sets the last known source ID (for tracking changes)
        /// </summary>
        public string LastSourceId { get; set; } = string.Empty;
    }

    #endregion

    /// <summary>
    /// A plain record of one log event with no JSON attributes. Timestamp has no default, so it
    /// reads DateTime.MinValue unless the creator sets it.
    /// </summary>
    public class LogEntry
    {
        public LogLevel Level { get; set; }
        public DateTime Timestamp { get; set; }
        public string Category { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Held as text rather than an Exception object; null when none was recorded.
        /// </summary>
        public string? Exception { get; set; }
        /// <summary>
        /// Optional extra key-value data; null unless set.
        /// </summary>
        public Dictionary<string, object>? Properties { get; set; }
        /// <summary>
        /// Optional; null unless the creator sets it.
        /// </summary>
        public TimeSpan? Duration { get; set; }
    }

}
