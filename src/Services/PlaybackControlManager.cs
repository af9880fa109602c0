/*
 * Turns play, skip, mute, volume and source commands into calls on the device controller and
 * reports back only through events, touching no controls except a source list passed in. Each
 * command needs a controller from SetController, posts a status, awaits the device, waits briefly
 * and raises StateRefreshRequested, leaving the subscriber to read device state.
 * UpdateFromDeviceState takes that state, caches play, mute, track and source values and raises
 * the change events. Volume steps grow on rapid clicks, slider moves are batched by a timer, and
 * _isSettingVolume keeps a refresh from overwriting the volume shown mid-change.
 */
using ixteVia.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ixteVia.Services
{
    /// <summary>
    /// Manages playback, volume, and source control operations
    /// </summary>
    public class PlaybackControlManager : IDisposable
    {
        // Service layer instances
        private readonly PlaybackControlService _playbackService;
        private readonly VolumeControlService _volumeService;

        // Forward declarations - these will be passed in or accessed via events
        private DevialetController? _controller;
        /// <summary>
        /// Set only from device state in UpdateFromDeviceState; OnPlayPauseAsync reads it to pick
        /// pause or play, so it mirrors the last state passed in rather than a live query.
        /// </summary>
        private bool _isPlaying = false;
        private string? _currentSourceType;
        private string? _currentTrack;
        private bool _isMuted = false;
        private List<Source>? _currentSources;
        /// <summary>
        /// True while a volume change is being sent; OnVolumeChangeThrottled returns early while it
        /// is set and no slider value is queued, and UpdateFromDeviceState holds back its
        /// VolumeChanged event so the displayed level is not pulled back to the device's older
        /// value.
        /// </summary>
        private bool _isSettingVolume = false;
        private System.Windows.Forms.Control? _uiControl;

        // Volume throttling mechanism for performance optimization
        private int _pendingVolumeValue = -1;
        private readonly object _volumeThrottleLock = new object();
        private System.Threading.Timer? _volumeThrottleTimer;
        /// <summary>
        /// Set when a value is queued and cleared by the callback under the lock, so one queued
        /// value is sent at most once even if the timer fires again.
        /// </summary>
        private bool _volumeUpdatePending = false;

        // Smart volume increment detection fields
        private DateTime _lastVolumeClick = DateTime.MinValue;
        /// <summary>
        /// Number of consecutive volume clicks each less than VOLUME_RESET_DELAY_MS apart; zeroed
        /// by GetSmartVolumeIncrement on a long gap or by _volumeResetTimer once clicking stops.
        /// </summary>
        private int _volumeClickCount = 0;
        private readonly object _volumeClickLock = new object();
        private System.Threading.Timer? _volumeResetTimer;
        private const int VOLUME_CLICK_THRESHOLD = 3; // Clicks within timeout to trigger larger increment
        private const int VOLUME_RESET_DELAY_MS = 1000; // Reset click count after this delay

        // IDisposable support
        private bool _disposed = false;

        // Events for UI updates - these will be raised instead of direct UI updates
        public event Action<string>? StatusUpdated;
        public event Action<bool, int>? PlayPauseStateChanged; // isPlaying, currentVolume
        public event Action<bool, bool>? TrackNavigationStateChanged; // canPrevious, canNext
        public event Action<bool, int>? MuteStateChanged; // isMuted, currentVolume
        public event Action<int>? VolumeChanged; // Current volume level (0-100)
        public event Action<string>? NowPlayingChanged; // Now playing display text
        public event Action<List<Source>, string>? SourcesUpdated; // Source list and current source ID
        public event Action? StateRefreshRequested; // Request full state refresh from DeviceForm

        /// <summary>
        /// Constructor - initializes service layer and optional UI control
        /// </summary>
        /// <param name="uiControl">UI control for thread-safe operations (optional)</param>
        public PlaybackControlManager(System.Windows.Forms.Control? uiControl = null)
        {
            _playbackService = new PlaybackControlService();
            _volumeService = new VolumeControlService();
            // The control is kept only to marshal ListView work in SelectSourceByIndexAsync;
            // without it that method changes the list on the calling thread.
            _uiControl = uiControl;

            // Initialize volume throttling timer (started on demand)
            _volumeThrottleTimer = new System.Threading.Timer(VolumeThrottleTimer_Callback, null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            // Initialize volume reset timer for smart increment detection
            _volumeResetTimer = new System.Threading.Timer((state) =>
            {
                // Runs on a thread-pool thread one second after the last click, so it takes the
                // same lock GetSmartVolumeIncrement uses before zeroing the count.
                lock (_volumeClickLock)
                {
                    _volumeClickCount = 0;
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Sets the device controller - called by DeviceForm when controller is available
        /// </summary>
        public void SetController(DevialetController? controller)
        {
            // May be null; every command checks it and returns silently, so calls made before a
            // device is connected do nothing.
            _controller = controller;
        }

        /// <summary>
        /// Gets the current playing state
        /// </summary>
        public bool IsPlaying => _isPlaying;

        /// <summary>
        /// Gets the current mute state
        /// </summary>
        public bool IsMuted => _isMuted;

        /// <summary>
        /// Gets the current source type
        /// </summary>
        public string? CurrentSourceType => _currentSourceType;

        /// <summary>
        /// Gets the current track information
        /// </summary>
        public string? CurrentTrack => _currentTrack;

        /// <summary>
        /// Gets whether a volume operation is currently in progress
        /// </summary>
        public bool IsSettingVolume => _isSettingVolume;

        #region Playback Control Operations

        /// <summary>
        /// Handles play/pause toggle with proper state management
        /// </summary>
        public async Task OnPlayPauseAsync()
        {
            if (_controller == null)
            {
                return;
            }

            try
            {
                SetStatus("Toggling playback...");

                // Pause or play is chosen from the cached state, not from a fresh device read, so
                // the choice reflects the last UpdateFromDeviceState call.
                if (_isPlaying)
                {
                    await _controller.PauseAsync();
                }
                else
                {
                    await _controller.PlayAsync();
                }

                // Small delay to allow device state to settle, then refresh state
                await Task.Delay(AppConstants.UI.PLAY_PAUSE_DELAY_MS);

                // Raise state refresh event instead of direct UI update
                StateRefreshRequested?.Invoke();
            }
            catch (Exception ex)
            {
                // Any failure, including from the device call, becomes a one-line status via
                // GetUserFriendlyError; no refresh is requested, so cached state stays as it was.
                SetStatus(GetUserFriendlyError(ex, "playback"));
            }
        }

        /// <summary>
        /// Handles previous track navigation
        /// </summary>
        public async Task OnPreviousTrackAsync()
        {
            if (_controller == null)
            {
                return;
            }

            try
            {
                SetStatus("Previous track...");
                // Same command, delay and refresh pattern as play/pause; whether a previous track
                // exists is up to the device, and TrackNavigationStateChanged later reports it.
                await _controller.PreviousTrackAsync();

                // Small delay then refresh state
                await Task.Delay(150);
                StateRefreshRequested?.Invoke();
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyError(ex, "previous track"));
            }
        }

        /// <summary>
        /// Handles next track navigation
        /// </summary>
        public async Task OnNextTrackAsync()
        {
            if (_controller == null)
            {
                return;
            }

            try
            {
                SetStatus("Next track...");
                await _controller.NextTrackAsync();

                // Small delay then refresh state
                await Task.Delay(150);
                StateRefreshRequested?.Invoke();
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyError(ex, "next track"));
            }
        }

        /// <summary>
        /// Toggles mute state
        /// </summary>
        public async Task OnMuteToggleAsync()
        {
            if (_controller == null)
            {
                return;
            }

            try
            {
                SetStatus("Toggling mute...");
                // The toggle happens on the device, so _isMuted changes only when the refreshed
                // state comes back through UpdateFromDeviceState.
                await _controller.ToggleMuteAsync();

                // Small delay then refresh state
                await Task.Delay(AppConstants.UI.MUTE_OPERATION_DELAY_MS);
                StateRefreshRequested?.Invoke();
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyError(ex, "mute"));
            }
        }

        /// <summary>
        /// Handles volume increase with smart increment detection
        /// </summary>
        public async Task OnVolumeUpAsync()
        {
            if (_controller == null)
            {
                return;
            }

            try
            {
                // Smart volume increment detection
                int increment = GetSmartVolumeIncrement();

                // The step is counted before the device read, so a click whose read then fails
                // still counts toward the rapid-click threshold.
                int currentVolume = await _controller.GetVolumeAsync();
                // Clamped to 100: at 98 with a step of 5 the new value is 100, and at 100 it
                // equals the current value, so nothing is sent and no refresh is raised.
                int newVolume = Math.Min(100, currentVolume + increment);
                if (newVolume != currentVolume)
                {
                    // Raised before the device call so the slider moves at once; the flag keeps
                    // any refresh arriving meanwhile from resetting the display.
                    _isSettingVolume = true;
                    VolumeChanged?.Invoke(newVolume); // Immediate UI feedback
                    SetStatus($"Volume up... (+{increment})");
                    await _controller.SetVolumeAsync(newVolume);

                    // Small delay then refresh state to confirm change
                    await Task.Delay(100);
                    StateRefreshRequested?.Invoke();
                }
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyError(ex, "volume up"));
            }
            finally
            {
                // Cleared on every exit, including when no change was needed or the call failed,
                // so later refreshes update the volume again.
                _isSettingVolume = false;
            }
        }

        /// <summary>
        /// Handles volume decrease with smart increment detection
        /// </summary>
        public async Task OnVolumeDownAsync()
        {
            if (_controller == null)
            {
                return;
            }

            try
            {
                // Smart volume increment detection
                int increment = GetSmartVolumeIncrement();

                int currentVolume = await _controller.GetVolumeAsync();
                // Clamped at 0: at 3 with a step of 5 the new value is 0, and at 0 the values
                // match, so nothing is sent.
                int newVolume = Math.Max(0, currentVolume - increment);
                if (newVolume != currentVolume)
                {
                    _isSettingVolume = true;
                    VolumeChanged?.Invoke(newVolume); // Immediate UI feedback
                    SetStatus($"Volume down... (-{increment})");
                    await _controller.SetVolumeAsync(newVolume);

                    // Small delay then refresh state to confirm change
                    await Task.Delay(100);
                    StateRefreshRequested?.Invoke();
                }
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyError(ex, "volume down"));
            }
            finally
            {
                _isSettingVolume = false;
            }
        }

        /// <summary>
        /// Throttled volume control - reduces API calls by batching rapid changes
        /// Only sends API call after user stops changing volume for ~100ms
        /// </summary>
        public void OnVolumeChangeThrottled(int newVolume)
        {
            // Returns at once while a volume change other than a queued slider value is in flight,
            // or before a controller is set; the value passed in is then dropped rather than
            // queued. A value queued here still waiting for the timer is replaced by this one.
            if ((_isSettingVolume && !_volumeUpdatePending) || _controller == null)
            {
                return;
            }

            lock (_volumeThrottleLock)
            {
                // Check if timer is still available (not disposed)
                if (_volumeThrottleTimer == null)
                {
                    return;
                }

                // Set flag to prevent state refresh during volume change
                _isSettingVolume = true;

                // Store the pending value
                _pendingVolumeValue = newVolume;
                // Tells the callback there is a value to send; it is checked and cleared under the
                // same lock.
                _volumeUpdatePending = true;

                try
                {
                    // Restart the throttle timer (100ms delay)
                    _volumeThrottleTimer.Change(AppConstants.UI.VOLUME_THROTTLE_MS, System.Threading.Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                    // Timer was disposed after null check, return silently
                    return;
                }
            }
        }

        /// <summary>
        /// Determines smart volume increment based on rapid clicking pattern
        /// </summary>
        /// <returns>Volume increment (1 for slow clicking, 5 for rapid clicking)</returns>
        private int GetSmartVolumeIncrement()
        {
            // Clicks at 0, 400 and 800 ms count 1, 2 and 3, giving steps of 1, 1 and 5; a fourth
            // at 1200 ms also gives 5, and after a gap over 1000 ms the count restarts at 1.
            lock (_volumeClickLock)
            {
                DateTime now = DateTime.Now;

                // Reset count if too much time has passed since last click
                if ((now - _lastVolumeClick).TotalMilliseconds > VOLUME_RESET_DELAY_MS)
                {
                    _volumeClickCount = 0;
                }

                // Increment click count and update timestamp
                _volumeClickCount++;
                // The reset timer is rearmed on each click, so the count is zeroed one second
                // after the last click even if no later click arrives to notice the gap.
                _lastVolumeClick = now;

                // Reset the auto-reset timer
                _volumeResetTimer?.Change(VOLUME_RESET_DELAY_MS, Timeout.Infinite);

                // Return larger increment for rapid clicking
                return _volumeClickCount >= VOLUME_CLICK_THRESHOLD ? 5 : 1;
            }
        }

        /// <summary>
        /// Callback for volume throttling timer
        /// </summary>
        private async void VolumeThrottleTimer_Callback(object? state)
        {
            // Runs on a thread-pool thread when the countdown ends; as an async void handler
            // nothing awaits it, so every exception has to be caught in this method.
            lock (_volumeThrottleLock)
            {
                // Stop if already processed or timer/controller disposed
                if (!_volumeUpdatePending || _controller == null || _volumeThrottleTimer == null)
                {
                    // A queued value that cannot be sent is dropped and ends the change it
                    // started, so later slider moves and volume refreshes are not held back.
                    if (_volumeUpdatePending) _isSettingVolume = _volumeUpdatePending = false;
                    return;
                }
                // Cleared before the awaited send so a second firing finds nothing pending and
                // returns.
                _volumeUpdatePending = false;
            }

            // Get the pending volume value
            int volumeValue = _pendingVolumeValue;

            try
            {
                // ConfigureAwait(false) lets the rest run on a pool thread, so StatusUpdated
                // subscribers may receive this message off the UI thread.
                await _controller.SetVolumeAsync(volumeValue).ConfigureAwait(false);
                SetStatus($"Volume set to {volumeValue}%");
            }
            catch (ObjectDisposedException)
            {
                // Timer was disposed during async operation, stop silently
                return;
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyError(ex, "volume"));
            }
            finally
            {
                _isSettingVolume = false; // Clear flag after throttled volume change completes
            }
        }

        #endregion

        #region Source Management

        /// <summary>
        /// Selects a source by index and switches to it
        /// </summary>
        public async Task SelectSourceByIndexAsync(int index, ListView sourcesList)
        {
            // Does nothing while the list is hidden, so index-based selection applies only while
            // sources are shown.
            if (_controller == null || !sourcesList.Visible)
            {
                return;
            }

            // UI thread safety: Select source on UI thread
            if (_uiControl?.InvokeRequired == true)
            {
                // Invoke blocks until the UI thread has changed the selection, so the switch below
                // reads the new selection.
                _uiControl.Invoke(() =>
                {
                    // An index outside the list leaves the existing selection untouched, and the
                    // switch below then uses whatever is already selected.
                    if (index >= 0 && index < sourcesList.Items.Count)
                    {
                        sourcesList.SelectedItems.Clear();
                        sourcesList.Items[index].Selected = true;
                        sourcesList.Items[index].Focused = true;
                        sourcesList.EnsureVisible(index);
                    }
                });
            }
            else
            {
                if (index >= 0 && index < sourcesList.Items.Count)
                {
                    sourcesList.SelectedItems.Clear();
                    sourcesList.Items[index].Selected = true;
                    sourcesList.Items[index].Focused = true;
                    sourcesList.EnsureVisible(index);
                }
            }

            // Switch to the selected source
            await SwitchToSelectedSourceAsync(sourcesList);
        }

        /// <summary>
        /// Switches to the currently selected source in the UI
        /// </summary>
        public async Task SwitchToSelectedSourceAsync(ListView sourcesList)
        {
            // The first selected item's Tag must hold a Source; an item with any other Tag, or
            // none, is ignored without a status message.
            if (sourcesList.SelectedItems.Count == 0 || _controller == null)
            {
                return;
            }

            var selectedSource = sourcesList.SelectedItems[0].Tag as Source;
            if (selectedSource != null)
            {
                try
                {
                    var friendlyName = ConfigManager.Config.GetSourceFriendlyName(selectedSource);
                    SetStatus($"Switching to {friendlyName}...");
                    // The device is addressed by the source id; the friendly name from config is
                    // used only in status text.
                    await _controller.SetSourceAsync(selectedSource.SourceId);

                    // Small delay then refresh state
                    await Task.Delay(AppConstants.UI.SOURCE_SWITCH_DELAY_MS);
                    // The wait before this refresh is 300 ms, longer than the 100 to 150 ms used
                    // after other commands; the success message is posted after the refresh event
                    // returns.
                    StateRefreshRequested?.Invoke();
                    SetStatus($"Switched to {friendlyName}");
                }
                catch (Exception ex)
                {
                    SetStatus(GetUserFriendlyError(ex, "source switch"));
                }
            }
        }

        /// <summary>
        /// Hides the currently selected source
        /// </summary>
        public void HideSelectedSource(ListView sourcesList)
        {
            if (sourcesList.SelectedItems.Count == 0)
            {
                return;
            }

            var selectedSource = sourcesList.SelectedItems[0].Tag as Source;
            if (selectedSource != null)
            {
                try
                {
                    var friendlyName = ConfigManager.Config.GetSourceFriendlyName(selectedSource);

                    // Add to hidden sources list and save config
                    ConfigManager.UpdateConfig(config =>
                    {
                        // Creates the list when it is null and adds the id only once, so hiding
                        // the same source twice keeps a single entry.
                        if (config.HiddenSources == null)
                        {
                            config.HiddenSources = new List<string>();
                        }
                        if (!config.HiddenSources.Contains(selectedSource.SourceId))
                        {
                            config.HiddenSources.Add(selectedSource.SourceId);
                        }
                    }, "Source hidden");

                    // The list control itself is left unchanged here; StateRefreshRequested is
                    // raised so the subscriber can rebuild it from the updated config.
                    SetStatus($"Hidden source: {friendlyName}");

                    // Refresh state to update source list
                    StateRefreshRequested?.Invoke();
                }
                catch (Exception ex)
                {
                    SetStatus(GetUserFriendlyError(ex, "hide source"));
                }
            }
        }

        #endregion

        #region State Updates and Helpers

        /// <summary>
        /// Updates control state from device status
        /// </summary>
        public void UpdateFromDeviceState(CurrentSourceState status, int volume, List<Source>? sources)
        {
            // Update playing state - raise event instead of direct UI update
            var wasPlaying = _isPlaying;
            // Only the exact string "playing" counts as playing; any other state, including null,
            // reads as stopped, and PlayPauseStateChanged fires only when this flips.
            _isPlaying = status.PlayingState == "playing";

            if (wasPlaying != _isPlaying)
            {
                PlayPauseStateChanged?.Invoke(_isPlaying, 0); // Volume handled separately
            }

            // Track navigation state - raise event
            TrackNavigationStateChanged?.Invoke(status.CanPrevious, status.CanNext);

            // Mute state and volume - only update if not currently setting volume
            var wasMuted = _isMuted;
            // Only the exact string "muted" counts as muted.
            _isMuted = status.MuteState == "muted";

            // While a volume change is in flight, the mute event fires only if mute actually
            // changed, and VolumeChanged is held back so the slider keeps the value being sent;
            // otherwise both fire on every refresh.
            if ((wasMuted != _isMuted) || !_isSettingVolume)
            {
                MuteStateChanged?.Invoke(_isMuted, volume);

                // Update volume display from device state (only if not actively setting it)
                if (!_isSettingVolume)
                {
                    VolumeChanged?.Invoke(volume);
                }
            }

            // Track current source for next/previous navigation
            _currentSourceType = status.Source?.Type;

            // Update now playing display
            UpdateNowPlayingDisplay(status);

            // Update sources list - raise event with source data
            _currentSources = sources;
            // Null when the state has no source; subscribers then receive null for the current id.
            var currentSourceId = status.Source?.SourceId;
            SourcesUpdated?.Invoke(sources, currentSourceId);
        }

        /// <summary>
        /// Updates the now playing display
        /// </summary>
        private void UpdateNowPlayingDisplay(CurrentSourceState status)
        {
            string displayText;

            // Null metadata and an empty title both give the dash form. With artist A, title T and
            // album B the text is "Now Playing: A - T (B)"; with only a title it is "Now Playing:
            // T".
            if (string.IsNullOrEmpty(status.Metadata?.Title))
            {
                displayText = "Now Playing: –";
            }
            else
            {
                displayText = "Now Playing: ";

                if (!string.IsNullOrEmpty(status.Metadata.Artist))
                {
                    displayText += $"{status.Metadata.Artist} - ";
                }

                displayText += status.Metadata.Title;

                if (!string.IsNullOrEmpty(status.Metadata.Album))
                {
                    displayText += $" ({status.Metadata.Album})";
                }
            }

            // Null when there is no metadata; only the title is cached, not the built display
            // text.
            _currentTrack = status.Metadata?.Title; // Track current track

            // Raise event instead of direct UI update
            NowPlayingChanged?.Invoke(displayText);
        }

        /// <summary>
        /// Sets status text - raises event for UI update
        /// </summary>
        private void SetStatus(string message)
        {
            StatusUpdated?.Invoke(message);
        }

        /// <summary>
        /// Converts exceptions into user-friendly error messages
        /// </summary>
        private string GetUserFriendlyError(Exception ex, string operation)
        {
            // Arms are tried in order, so the specific status codes must stay above the HasValue
            // arm and that above the bare HttpRequestException arm: for "volume", a 503 gives
            // "Device temporarily unavailable for volume", a 500 gives "volume failed: HTTP 500",
            // and a request with no status gives "Network error during volume".
            return ex switch
            {
                System.Net.Http.HttpRequestException httpEx when httpEx.StatusCode == System.Net.HttpStatusCode.GatewayTimeout
                    => $"Device didn't respond to {operation} request",
                System.Net.Http.HttpRequestException httpEx when httpEx.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                    => $"Device temporarily unavailable for {operation}",
                System.Net.Http.HttpRequestException httpEx when httpEx.StatusCode == System.Net.HttpStatusCode.NotFound
                    => $"{operation} not supported by device",
                System.Net.Http.HttpRequestException httpEx when httpEx.StatusCode.HasValue
                    => $"{operation} failed: HTTP {(int)httpEx.StatusCode}",
                System.Net.Http.HttpRequestException
                    => $"Network error during {operation}",
                System.Net.Sockets.SocketException sockEx when sockEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused
                    => $"Device refused {operation} request",
                System.Net.Sockets.SocketException sockEx when sockEx.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable
                    => $"Can't reach device for {operation}",
                System.Net.Sockets.SocketException sockEx when sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut
                    => $"Device didn't respond to {operation} request",
                System.Net.Sockets.SocketException
                    => $"Connection error during {operation}",
                TimeoutException
                    => $"Device didn't respond to {operation} request",
                TaskCanceledException
                    => $"{operation} request timed out",
                InvalidOperationException invOpEx when invOpEx.Message.StartsWith("API Error")
                    => invOpEx.Message, // Pass through our formatted API errors
                _ => $"{operation} failed: {ex.Message}",
            };
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Releases the timers used by this manager
        /// </summary>
        /// <param name="disposing">True if called from Dispose(), false if called from finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guarded by _disposed so a second call does nothing; timers are released and nulled
            // only when disposing is true, and the nulls make later throttled changes and click
            // counting skip their timer calls.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose timers to prevent resource leaks
                    _volumeThrottleTimer?.Dispose();
                    _volumeResetTimer?.Dispose();

                    // Set to null after dispose
                    _volumeThrottleTimer = null;
                    _volumeResetTimer = null;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Public dispose method that implements IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
