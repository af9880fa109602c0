/*
 * Wraps each device command in an argument check and a log line: success is logged at Info, and
 * failure at Error before the original exception is rethrown to the caller. TogglePlayPauseAsync
 * and GetPlaybackStatusAsync read device status and turn its playing-state string into a yes/no.
 * ExecutePlaybackCommandWithRefreshAsync runs any command followed by an optional delay and
 * refresh, and SetSourceAsync can start playback after a switch. PlaybackStatus is the plain
 * result of a status read and formats itself for display.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Service for handling media playback operations
    /// Provides business logic layer for playback controls
    /// </summary>
    public class PlaybackControlService
    {
        /// <summary>
        /// Starts playback on the current source
        /// </summary>
        public async Task PlayAsync(DevialetController controller)
        {
            // A null controller throws ArgumentNullException before the try, so it is not logged
            // as a failed command.
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                await controller.PlayAsync();
                LoggingService.Info("PlaybackControl", "Play command sent");
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", "Failed to play", ex);
                // throw; rethrows with the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Pauses playback on the current source
        /// </summary>
        public async Task PauseAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                await controller.PauseAsync();
                LoggingService.Info("PlaybackControl", "Pause command sent");
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", "Failed to pause", ex);
                throw;
            }
        }

        /// <summary>
        /// Toggles play/pause state based on current state
        /// </summary>
        public async Task TogglePlayPauseAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                // Status is read fresh from the device on each call, so the choice reflects the
                // device at that moment.
                var status = await controller.GetStatusAsync();

                if (status != null)
                {
                    // The comparison ignores case against "play": "Play" leads to pause, while
                    // "paused", "stopped" or a null state all lead to play.
                    if (status.PlayingState?.ToLower() == "play")
                        await PauseAsync(controller);
                    else
                        await PlayAsync(controller);
                }
                else
                {
                    // Default to play if state unknown
                    await PlayAsync(controller);
                }
            }
            catch (Exception ex)
            {
                // Failures inside the nested PauseAsync or PlayAsync are logged there and again
                // here before being rethrown.
                LoggingService.Error("PlaybackControl", "Failed to toggle play/pause", ex);
                throw;
            }
        }

        /// <summary>
        /// Skips to next track
        /// </summary>
        public async Task NextTrackAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                await controller.NextTrackAsync();
                LoggingService.Info("PlaybackControl", "Next track command sent");
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", "Failed to go to next track", ex);
                throw;
            }
        }

        /// <summary>
        /// Goes back to previous track
        /// </summary>
        public async Task PreviousTrackAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                await controller.PreviousTrackAsync();
                LoggingService.Info("PlaybackControl", "Previous track command sent");
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", "Failed to go to previous track", ex);
                throw;
            }
        }

        /// <summary>
        /// Gets current playback status
        /// </summary>
        public async Task<PlaybackStatus> GetPlaybackStatusAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                var status = await controller.GetStatusAsync();

                if (status != null)
                {
                    // IsPlaying uses the same case-insensitive "play" test as the toggle; a null
                    // state becomes "unknown", but source, title, artist and album stay null when
                    // missing.
                    return new PlaybackStatus
                    {
                        IsPlaying = status.PlayingState?.ToLower() == "play",
                        PlayingState = status.PlayingState ?? "unknown",
                        CurrentSource = status.Source?.Type,
                        TrackTitle = status.Metadata?.Title,
                        TrackArtist = status.Metadata?.Artist,
                        TrackAlbum = status.Metadata?.Album
                    };
                }

                // A null status gives a non-playing result with state "unknown" instead of null,
                // so callers always get an object.
                return new PlaybackStatus { IsPlaying = false, PlayingState = "unknown" };
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", "Failed to get playback status", ex);
                throw;
            }
        }

        /// <summary>
        /// Executes playback command with callback support for UI updates
        /// </summary>
        public async Task ExecutePlaybackCommandWithRefreshAsync(DevialetController controller,
            Func<Task> command, Func<Task>? refreshCallback = null, int delayMs = 150)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            // Order is: await command, wait delayMs only if positive, then await refreshCallback;
            // an exception from any step skips the later steps and is logged once and rethrown.
            try
            {
                await command();

                // Small delay to allow device state to settle
                if (delayMs > 0)
                    await Task.Delay(delayMs);

                // Call refresh callback if provided (for UI updates)
                if (refreshCallback != null)
                    await refreshCallback();
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", "Failed to execute playback command", ex);
                throw;
            }
        }

        /// <summary>
        /// Sets the input source
        /// </summary>
        public async Task SetSourceAsync(DevialetController controller, string sourceId, bool autoPlay = false)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));
            // Null or empty ids are rejected before the device is called.
            if (string.IsNullOrEmpty(sourceId))
                throw new ArgumentException("Source ID cannot be null or empty", nameof(sourceId));

            try
            {
                await controller.SetSourceAsync(sourceId);
                LoggingService.Info("PlaybackControl", $"Source set to: {sourceId}");

                // With autoPlay, play is sent 500 ms after the switch; a failed play is logged by
                // PlayAsync and again here, after the source has already been switched.
                if (autoPlay)
                {
                    await Task.Delay(500); // Delay for source switch
                    await PlayAsync(controller);
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("PlaybackControl", $"Failed to set source to {sourceId}", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Playback status information
    /// </summary>
    public class PlaybackStatus
    {
        /// <summary>
        /// Whether playback is currently active
        /// </summary>
        public bool IsPlaying { get; set; }

        /// <summary>
        /// Current playback state string
        /// </summary>
        public string PlayingState { get; set; } = string.Empty;

        /// <summary>
        /// Current source type
        /// </summary>
        public string? CurrentSource { get; set; }

        /// <summary>
        /// Current track title
        /// </summary>
        public string? TrackTitle { get; set; }

        /// <summary>
        /// Current track artist
        /// </summary>
        public string? TrackArtist { get; set; }

        /// <summary>
        /// Current track album
        /// </summary>
        public string? TrackAlbum { get; set; }

        /// <summary>
        /// String representation of track info
        /// </summary>
        public override string ToString()
        {
            // With a title, the non-empty values among title, artist and album are joined in that
            // order by " - ": title T and album B give "T - B". Without a title, state and source
            // are shown, such as "paused (Unknown)" when CurrentSource is null.
            if (!string.IsNullOrEmpty(TrackTitle))
            {
                var parts = new[] { TrackTitle, TrackArtist, TrackAlbum }
                    .Where(p => !string.IsNullOrEmpty(p));
                return string.Join(" - ", parts);
            }

            return $"{PlayingState} ({CurrentSource ?? "Unknown"})";
        }
    }
}
