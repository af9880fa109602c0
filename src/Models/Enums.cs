/*
 * Holds three small shared types. LogLevel runs from Verbose (0) to Critical (5), so a higher
 * value means a more severe message, and a threshold check can compare the numbers. AppTheme picks
 * light or dark styling. DevialetErrorCodes holds the API's error codes as string constants.
 */
namespace ixteVia.Models
{
    /// <summary>
    /// Log levels for the logging system
    /// Ordered from most verbose (Verbose) to least verbose (Critical)
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Verbose detail showing everything. Includes initial install, all processes, startups, optimizations
        /// </summary>
        Verbose,

        /// <summary>
        /// All debug details, architectural minutia. Includes startup, config load/save, UI refresh details
        /// </summary>
        Debug,

        /// <summary>
        /// Key operational info. Shows startup, discovery, major actions, config load/saved (not every detail)
        /// </summary>
        Info,

        /// <summary>
        /// Potential issues. Shows timeouts, missing resources, recoverable errors, device discovery problems
        /// </summary>
        Warning,

        /// <summary>
        /// Failures and exceptions. Shows connection failures, API errors, configuration problems
        /// </summary>
        Error,

        /// <summary>
        /// Critical failures only. Shows application crashes, critical errors, data corruption (minimal logging)
        /// </summary>
        Critical
    }

    /// <summary>
    /// Application theme options
    /// </summary>
    public enum AppTheme
    {
        /// <summary>
        /// Light is value 0, so an unset AppTheme field defaults to Light.
        /// </summary>
        Light,
        Dark
    }

    /// <summary>
    /// Error codes from the Devialet API
    /// </summary>
    public static class DevialetErrorCodes
    {
        /// <summary>
        /// Each constant's value is exactly its own name, so nameof on a member yields the same
        /// text as its value.
        /// </summary>
        public const string Error = "Error";
        public const string UnreachableDevices = "UnreachableDevices";
        public const string Timeout = "Timeout";
        public const string NoCurrentSource = "NoCurrentSource";
        public const string InvalidValue = "InvalidValue";
        public const string SystemLeaderAbsent = "SystemLeaderAbsent";
        public const string UnreachableSource = "UnreachableSource";
        public const string PlaybackNoStream = "PlaybackNoStream";
        public const string PlaybackOperationNotAvailable = "PlaybackOperationNotAvailable";
    }
}
