using System.Threading.Tasks;
using System.Collections.Generic;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Interface for device API communication
    /// </summary>
    public interface IDeviceApiService : System.IDisposable
    {
        /// <summary>
        /// The IP address of the connected device
        /// </summary>
        string DeviceIp { get; }
        
        /// <summary>
        /// The current namespace (Devices/Systems/Groups)
        /// </summary>
        DevialetNamespace Namespace { get; }

        /// <summary>
        /// Test connectivity to the device
        /// </summary>
        /// <returns>True if device is reachable</returns>
        Task<bool> TestConnectivityAsync();

        /// <summary>
        /// Initialize the service and detect namespace
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Get device information
        /// </summary>
        /// <returns>Device model, version, and identification</returns>
        Task<DeviceApiResponse?> GetDeviceInfoAsync();

        /// <summary>
        /// Get available sources list
        /// </summary>
        /// <returns>List of available sources</returns>
        Task<List<Source>> GetSourcesAsync();

        /// <summary>
        /// Get current playback status
        /// </summary>
        /// <returns>Current source, playback state, volume, etc.</returns>
        Task<CurrentSourceState?> GetStatusAsync();

        /// <summary>
        /// Get current source ID
        /// </summary>
        /// <returns>Current source ID or null if none active</returns>
        Task<string?> GetCurrentSourceIdAsync();

        /// <summary>
        /// Set the current source
        /// </summary>
        /// <param name="sourceId">Source identifier</param>
        Task SetSourceAsync(string sourceId);

        /// <summary>
        /// Start playback
        /// </summary>
        Task PlayAsync();

        /// <summary>
        /// Pause playback
        /// </summary>
        Task PauseAsync();

        /// <summary>
        /// Skip to next track
        /// </summary>
        Task NextTrackAsync();

        /// <summary>
        /// Go to previous track
        /// </summary>
        Task PreviousTrackAsync();

        /// <summary>
        /// Get current volume (0-100)
        /// </summary>
        /// <returns>Volume level from 0 to 100</returns>
        Task<int> GetVolumeAsync();

        /// <summary>
        /// Increase volume by one step
        /// </summary>
        Task VolumeUpAsync();

        /// <summary>
        /// Decrease volume by one step
        /// </summary>
        Task VolumeDownAsync();

        /// <summary>
        /// Set volume to specific level
        /// </summary>
        /// <param name="volume">Volume level (0-100)</param>
        Task SetVolumeAsync(int volume);

        /// <summary>
        /// Mute audio
        /// </summary>
        Task MuteAsync();

        /// <summary>
        /// Unmute audio
        /// </summary>
        Task UnmuteAsync();

        /// <summary>
        /// Toggle mute state
        /// </summary>
        Task ToggleMuteAsync();

        /// <summary>
        /// Get night mode status
        /// </summary>
        /// <returns>True if night mode is enabled, null if unknown</returns>
        Task<bool?> GetNightModeAsync();

        /// <summary>
        /// Enable or disable night mode
        /// </summary>
        /// <param name="enabled">True to enable, false to disable</param>
        Task SetNightModeAsync(bool enabled);

        /// <summary>
        /// Power off the device (put in standby)
        /// </summary>
        Task PowerOffAsync();

        /// <summary>
        /// Restart the device
        /// </summary>
        Task RestartAsync();
    }
}
