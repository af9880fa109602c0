/*
 * Drives the playback side of the device window. Each button handler checks that a controller
 * exists, sends one command through _ctrl, waits briefly and then calls LoadStateAsync to re-read
 * status, volume, sources and night mode and push them into the controls. Handlers may run off the
 * UI thread, so control access goes through InvokeRequired checks with Invoke or BeginInvoke, and
 * SetStatus marshals itself. The volume buttons share click-timing state through
 * GetSmartVolumeIncrement and share the _isSettingVolume flag with the slider throttle.
 * ReturnToDiscovery disposes the controller and stops polling, after which every handler and
 * loader returns early on the null _ctrl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.UI.Controls;
using ixteVia.Models;

namespace ixteVia.UI {
    
    
    public partial class DeviceForm : Form {
        /// <summary>
        /// Opens the sources dialog with the device's full source list and passes selectedSourceId
        /// and autoRename straight to it. It reloads state only when the dialog closes with OK.
        /// Without a controller or a current IP it does nothing. Every exception, including one
        /// from fetching sources, ends in a status line plus an error box, so callers never see it
        /// thrown.
        /// </summary>
        private async Task OnManageSourcesClicked(string selectedSourceId = null, bool autoRename = false) {
            if (((_ctrl == null) 
                        || string.IsNullOrEmpty(_currentIp))) {
                return;
            }
            try {
                List<Source> allSources = await _ctrl.GetAllSourcesAsync();
                // An empty list shows an information box instead of an empty dialog. Each branch
                // returns, so the dialog code below is never reached.
                if ((allSources.Count == 0)) {
                    if (this.InvokeRequired) {
                        this.Invoke(new Action(() => {
                            MessageBox.Show("No sources found on this device.", "No Sources", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                        return;
                    }
                    MessageBox.Show("No sources found on this device.", "No Sources", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Off the UI thread the dialog is built and shown inside Invoke, which blocks this
                // thread until the dialog closes. The delegate writes result, and it is read after
                // Invoke returns; it starts as Cancel so it has a value before the delegate
                // assigns it.
                if (this.InvokeRequired) {
                    DialogResult result = DialogResult.Cancel;
                    this.Invoke(new Action(() => {
                        using (SourcesManagementForm sourcesForm = new SourcesManagementForm(allSources, _currentIp, selectedSourceId, autoRename)) {
                            result = sourcesForm.ShowDialog(this);
                        }
                    }));
                    // The refresh runs after Invoke returns, outside the UI-thread delegate,
                    // because RefreshSourcesAfterManagement does its own thread marshalling.
                    if ((result == DialogResult.OK)) {
                        await RefreshSourcesAfterManagement();
                    }
                    return;
                }
                // On the UI thread the dialog is shown directly, and the using block disposes it
                // only after the refresh has been awaited.
                using (SourcesManagementForm sourcesForm = new SourcesManagementForm(allSources, _currentIp, selectedSourceId, autoRename)) {
                    DialogResult result = sourcesForm.ShowDialog(this);
                    if ((result == DialogResult.OK)) {
                        await RefreshSourcesAfterManagement();
                    }
                    return;
                }
            }
            catch (Exception ex) {
                // SetStatus marshals itself, so it is called before the thread check that guards
                // the message box.
                this.SetStatus(("Sources error: " + ex.Message));
                if (this.InvokeRequired) {
                    this.Invoke(new Action(() => {
                        MessageBox.Show(("Could not open sources management: " + ex.Message), "Sources Management Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                    return;
                }
                MessageBox.Show(("Could not open sources management: " + ex.Message), "Sources Management Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Picks the thread for DoSourcesRefresh, which touches list-view controls directly and so
        /// has to run on the UI thread.
        /// </summary>
        private async Task RefreshSourcesAfterManagement() {
            ixteVia.Services.LoggingService.Debug("SOURCES", "Source manager closed with OK, refreshing sources list", null);
            if (this.InvokeRequired) {
                // If we're on a background thread, only invoke for UI updates
                await Task.Run(() => {
                    this.Invoke(new Action(async () => await DoSourcesRefresh()));
                });
            } else {
                // If we're already on the UI thread, run directly
                await DoSourcesRefresh();
            }
        }
        
        /// <summary>
        /// Empties the sources list view and its icon list, then rebuilds them through
        /// LoadStateAsync and forces a repaint. The image list is detached from the list view
        /// before its images are disposed and cleared, so the view is not left pointing at disposed
        /// images. BeginUpdate and EndUpdate keep the clearing from redrawing item by item.
        /// </summary>
        private async Task DoSourcesRefresh() {
            _sourcesList.BeginUpdate();
            _sourcesList.Items.Clear(); _sourcesList.SmallImageList = null;
            if ((_sourceIconsList != null)) {
                foreach (Image image in _sourceIconsList.Images) {
                    image?.Dispose();
                }
                _sourceIconsList.Images.Clear();
            }
            _sourcesList.EndUpdate();
            // LoadStateAsync refills the list from the device. Invalidate(true) and Update then
            // repaint the list and its children at once, and DoEvents pumps waiting messages
            // before the status line changes.
            await this.LoadStateAsync();
            _sourcesList.Invalidate(true);
            _sourcesList.Update();
            Application.DoEvents();
            this.SetStatus("Source settings updated");
        }
        
        /// <summary>
        /// Sends pause when the cached _isPlaying says the device is playing, and play otherwise,
        /// so the command follows the last loaded state rather than a fresh query. After a 150 ms
        /// wait it reloads state so the button and status show the result. Failures become a
        /// readable status message through GetUserFriendlyError.
        /// </summary>
        private async Task OnPlayPause() {
            if ((_ctrl == null)) {
                return;
            }
            try {
                this.SetStatus("Toggling playback...");
                if (_isPlaying) {
                    await _ctrl.PauseAsync();
                }
                else {
                    await _ctrl.PlayAsync();
                }
                await Task.Delay(AppConstants.UI.PLAY_PAUSE_DELAY_MS);
                await this.LoadStateAsync();
            }
            catch (Exception ex) {
                this.SetStatus(this.GetUserFriendlyError(ex, "playback"));
            }
        }
        
        /// <summary>
        /// Mute is toggled on the device itself, so no local mute state is read here. The 100 ms
        /// pause comes before the reload that picks up the new mute state.
        /// </summary>
        private async Task OnMuteToggle() {
            if ((_ctrl == null)) {
                return;
            }
            try {
                this.SetStatus("Toggling mute...");
                await _ctrl.ToggleMuteAsync();
                await Task.Delay(AppConstants.UI.MUTE_OPERATION_DELAY_MS);
                await this.LoadStateAsync();
            }
            catch (Exception ex) {
                this.SetStatus(this.GetUserFriendlyError(ex, "mute"));
            }
        }
        
        /// <summary>
        /// Follows the same send, wait 150 ms and reload sequence as play and pause, so the track
        /// info shown comes from the device after the skip.
        /// </summary>
        private async Task OnPreviousTrack() {
            if ((_ctrl == null)) {
                return;
            }
            try {
                this.SetStatus("Previous track...");
                await _ctrl.PreviousTrackAsync();
                await Task.Delay(150);
                await this.LoadStateAsync();
            }
            catch (Exception ex) {
                this.SetStatus(this.GetUserFriendlyError(ex, "previous track"));
            }
        }
        
        /// <summary>
        /// Mirrors OnPreviousTrack; only the command and the context string passed to
        /// GetUserFriendlyError differ.
        /// </summary>
        private async Task OnNextTrack() {
            if ((_ctrl == null)) {
                return;
            }
            try {
                this.SetStatus("Next track...");
                await _ctrl.NextTrackAsync();
                await Task.Delay(150);
                await this.LoadStateAsync();
            }
            catch (Exception ex) {
                this.SetStatus(this.GetUserFriendlyError(ex, "next track"));
            }
        }
        
        /// <summary>
        /// Returns the volume step for one button click: 1 for the first two clicks of a burst and
        /// 5 from the third click on. A burst lasts while each click comes within
        /// VOLUME_RESET_DELAY_MS of the previous one; a longer gap resets the count to zero before
        /// this click is counted. For example, three quick clicks give 1, 1, 5, while a pause
        /// longer than the delay followed by a click gives 1 again. Up and down share this counter,
        /// so mixed directions also build a burst, and the lock keeps count and timestamp
        /// consistent if calls overlap.
        /// </summary>
        private int GetSmartVolumeIncrement() {
            lock (_volumeClickLock) {
                DateTime now = DateTime.Now;
                if (((now - _lastVolumeClick).TotalMilliseconds > VOLUME_RESET_DELAY_MS)) {
                    _volumeClickCount = 0;
                }
                _volumeClickCount++;
                _lastVolumeClick = now;
                // Re-arms the reset timer as a one-shot that fires VOLUME_RESET_DELAY_MS after the
                // latest click. The null-conditional skips this step when the timer is null.
                _volumeResetTimer?.Change(VOLUME_RESET_DELAY_MS, Timeout.Infinite);
                return (_volumeClickCount >= 3) ? 5 : 1;
            }
        }
        
        /// <summary>
        /// Raises volume by the smart step, capped at 100: with the slider at 98 and a step of 5,
        /// newVol is 100. The slider moves first to give immediate feedback, then the value is sent
        /// to the device.
        /// </summary>
        private async Task OnVolumeUp() {
            if ((_ctrl == null)) {
                return;
            }
            try {
                int increment = this.GetSmartVolumeIncrement();
                int currentVol = 0;
                int newVol = 0;
                // The slider read and write have to happen on the UI thread. Invoke is
                // synchronous, so newVol is set before it is sent to the device below.
                if (this.InvokeRequired) {
                    this.Invoke(new System.Action(() => {
                        currentVol = _volumeSlider.Value;
                        newVol = Math.Min(100, (currentVol + increment));
                        // _isSettingVolume is raised before the slider moves, which keeps polls
                        // off the slider until the send ends. A value set in code raises no
                        // Scroll, so the throttle does not send it again.
                        _isSettingVolume = true;
                        _volumeSlider.Value = newVol;
                    }));
                }
                else {
                    currentVol = _volumeSlider.Value;
                    newVol = Math.Min(100, (currentVol + increment));
                    _isSettingVolume = true;
                    _volumeSlider.Value = newVol;
                }
                this.SetStatus($"Volume up... (+{increment})");
                await _ctrl.SetVolumeAsync(newVol);
                // The flag stays up for 500 ms after the device call, then LoadStateAsync reads
                // the real volume back. The catch also clears the flag, so a failed call does not
                // leave the slider throttle blocked.
                await Task.Delay(500);
                _isSettingVolume = false;
                await this.LoadStateAsync();
            }
            catch (Exception ex) {
                _isSettingVolume = false;
                this.SetStatus(this.GetUserFriendlyError(ex, "volume up"));
            }
        }
        
        /// <summary>
        /// Lowers volume by the smart step, floored at 0: with the slider at 3 and a step of 5,
        /// newVol is 0. Flag handling and timing match OnVolumeUp.
        /// </summary>
        private async Task OnVolumeDown() {
            if ((_ctrl == null)) {
                return;
            }
            try {
                int increment = this.GetSmartVolumeIncrement();
                int currentVol = 0;
                int newVol = 0;
                if (this.InvokeRequired) {
                    this.Invoke(new System.Action(() => {
                        currentVol = _volumeSlider.Value;
                        newVol = Math.Max(0, (currentVol - increment));
                        _isSettingVolume = true;
                        _volumeSlider.Value = newVol;
                    }));
                }
                else {
                    currentVol = _volumeSlider.Value;
                    newVol = Math.Max(0, (currentVol - increment));
                    _isSettingVolume = true;
                    _volumeSlider.Value = newVol;
                }
                this.SetStatus($"Volume down... (-{increment})");
                await _ctrl.SetVolumeAsync(newVol);
                await Task.Delay(500);
                _isSettingVolume = false;
                await this.LoadStateAsync();
            }
            catch (Exception ex) {
                _isSettingVolume = false;
                this.SetStatus(this.GetUserFriendlyError(ex, "volume down"));
            }
        }
        
        /// <summary>
        /// Records a slider move for a delayed send. It stores the slider value in
        /// _pendingVolumeValue, marks an update pending and arms _volumeThrottleTimer to fire once
        /// in 100 ms, so each later move replaces the value and only the last one is sent. It returns
        /// early without a controller or once the timer is null. It sets _isSettingVolume, which
        /// keeps polls off the slider until the timer's callback has sent the value. An
        /// ObjectDisposedException from a disposed timer is swallowed.
        /// </summary>
        private void OnVolumeChangeThrottled() {
            if ((_ctrl == null)) {
                return;
            }
            lock (_volumeThrottleLock) {
                if ((_volumeThrottleTimer == null)) {
                    return;
                }
                _isSettingVolume = true;
                _pendingVolumeValue = _volumeSlider.Value;
                _volumeUpdatePending = true;
                try {
                    _volumeThrottleTimer.Change(AppConstants.UI.VOLUME_CHANGE_THROTTLE_MS, Timeout.Infinite);
                }
                catch (ObjectDisposedException) {
                    return;
                }
            }
        }
        
        /// <summary>
        /// Leaves device mode and goes back to the device list. Polling stops before the controller
        /// is disposed so the poll timer does not run against it; once _ctrl is null,
        /// LoadStateAsync and the command handlers return early. EnsureMinimumDiscoveryHeight runs
        /// after the list is made visible because it does nothing while the list is hidden. Any
        /// exception is logged as a warning and swallowed, so later steps may not have run.
        /// </summary>
        private void ReturnToDiscovery() {
            try {
                _pollTimer.Stop();
                _currentIp = null;
                _ctrl?.Dispose();
                _ctrl = null;
                _currentIp = null;
                _playbackPanel.Visible = false;
                _backIcon.Visible = false;
                _pausePollingIcon.Visible = false;
                _deviceList.Visible = true;
                _aboutPanel.Visible = true;
                this.EnsureMinimumDiscoveryHeight();
                _deviceList.Focus();
                _configIcon.Visible = false;
                this.UpdateWindowTitle();
                // The device status timer resumes for the discovery list. The null-conditional
                // skips this step when the timer is null.
                _deviceStatusTimer?.Start();
                _sourcesPanel.Visible = false;
                _sourcesManagerIcon.Visible = false;
                this.EnableControlButtons(false);
                this.SetStatus("Returned to device discovery");
                this.UpdateToolbarVisibility();
            }
            catch (Exception ex) {
                ixteVia.Services.LoggingService.Warning("RETURN_TO_DISCOVERY", "Error returning to discovery", ex, null);
            }
        }
        
        /// <summary>
        /// Shows a message in the status bar from any thread. Off the UI thread it reposts itself
        /// with BeginInvoke and returns without waiting. Stopping and starting _statusTimer
        /// restarts its countdown from the latest message, so each message gets the full interval.
        /// An ObjectDisposedException from a form closing mid-call is ignored.
        /// </summary>
        private void SetStatus(string text) {
            try {
                if ((!this.IsDisposed && this.InvokeRequired)) {
                    this.BeginInvoke(new Action<string>(SetStatus), text);
                    return;
                }
                _statusBar.StatusText = text;
                _statusTimer.Stop();
                _statusTimer.Start();
                ixteVia.Services.LoggingService.Verbose("STATUS", ("Status: " + text), null);
            }
            catch (ObjectDisposedException) {
            }
        }
        
        /// <summary>
        /// Flips _pollingEnabled and updates the icon and tooltip to offer the opposite action. On
        /// resume the poll timer starts only when a controller exists, so resuming while on the
        /// device list leaves it stopped. Pausing always stops the timer.
        /// </summary>
        private void TogglePolling() {
            _pollingEnabled = !_pollingEnabled;
            if (_pollingEnabled) {
                _pausePollingIcon.Text = "⏸";
                _toolTip.SetToolTip(_pausePollingIcon, "⏸ Pause device polling (F8)");
                if ((_ctrl != null)) {
                    _pollTimer.Start();
                }
                this.SetStatus("Device polling resumed");
                return;
            }
            _pausePollingIcon.Text = "▶";
            _toolTip.SetToolTip(_pausePollingIcon, "▶ Resume device polling (F8)");
            _pollTimer.Stop();
            this.SetStatus("Device polling paused");
        }
        
        /// <summary>
        /// Returns the larger of a fixed base height and ConfigManager.Config.MinimumFormHeight: a
        /// configured 250 yields 318, and a configured 400 yields 400.
        /// </summary>
        private static int CalculateMinimumDiscoveryHeight() {
            // Calculate the base height for discovery mode only
            int baseHeight = AppConstants.UI.MINIMUM_FORM_HEIGHT; // Base calculation without configured minimum
            // Use the GUI-configured minimum height if it's higher
            int configuredMinHeight = ConfigManager.Config.MinimumFormHeight;
            return Math.Max(baseHeight, configuredMinHeight);
        }
        
        /// <summary>
        /// Applies the discovery-mode height floor only while the device list is shown. A window
        /// shorter than the floor grows to it. MinimumSize is raised when it is below the floor or
        /// the height was just changed, and its width is kept. With a floor of 318 and a window 300
        /// high, Height becomes 318 and MinimumSize.Height becomes 318. The non-short-circuit |
        /// evaluates both operands, which here only read values.
        /// </summary>
        private void EnsureMinimumDiscoveryHeight() {
            if (!_deviceList.Visible) {
                return;
            }
            int minDiscoveryHeight = CalculateMinimumDiscoveryHeight();
            bool heightAdjusted = false;
            // Ensure current window height is at least the minimum
            if ((this.Height < minDiscoveryHeight)) {
                this.Height = minDiscoveryHeight;
                heightAdjusted = true;
                ixteVia.Services.LoggingService.Debug("UI", $"Adjusted window height to {minDiscoveryHeight} to show at least one device", null);
            }
            if (((this.MinimumSize.Height < minDiscoveryHeight) 
                        | heightAdjusted)) {
                this.MinimumSize = new Size(this.MinimumSize.Width, minDiscoveryHeight);
                ixteVia.Services.LoggingService.Debug("UI", $"Set minimum window height to {minDiscoveryHeight} for discovery mode", null);
            }
        }
        
        /// <summary>
        /// Refreshes just the sources panel. It fetches the source list and the current status in
        /// parallel, then on the UI thread shows the sources that ConfigManager does not mark as
        /// hidden and passes the current source id along. _ctrl is copied to a local first, so a
        /// concurrent ReturnToDiscovery setting it to null cannot affect the calls. Failures are
        /// only logged at debug level and leave the panel as it was.
        /// </summary>
        private async Task LoadSourcesOnlyAsync() {
            DevialetController ctrl = _ctrl;
            if ((ctrl == null)) {
                return;
            }
            try {
                Task<List<Source>> sourcesTask = ctrl.GetSourcesAsync();
                Task<ixteVia.Models.CurrentSourceState> statusTask = ctrl.GetStatusAsync();
                // WhenAll waits for both requests, and the awaits after it just unwrap the results
                // of completed tasks. If either request fails, the exception lands in the catch
                // below.
                await Task.WhenAll(sourcesTask, statusTask);
                List<Source> sources = await sourcesTask;
                ixteVia.Models.CurrentSourceState statusState = await statusTask;
                // Both null-conditionals let a missing status or source yield a null
                // currentSourceId, which is passed to UpdateSourcesList as is.
                var status = statusState?.Source;
                string currentSourceId = status?.SourceId;
                // BeginInvoke queues the panel update without waiting, so this method can return
                // before the UI changes. An empty sources list changes nothing at all.
                this.BeginInvoke(new System.Action(() => {
                    if (sources.Any()) {
                        List<Source> visibleSources = sources.Where(s => (ConfigManager.Config.IsSourceHiddenStable(s) == false)).ToList();
                        if (visibleSources.Any()) {
                            _sourcesPanel.Visible = true;
                            _sourcesManagerIcon.Visible = true;
                            // A collapsed panel keeps its current height; only an expanded panel
                            // is resized to fit the list.
                            if ((_isSourcesPanelCollapsed == false)) {
                                _sourcesPanel.Height = this.CalculateExpandedSourcesPanelHeight();
                            }
                            this.UpdateSourcesList(visibleSources, currentSourceId);
                            this.PositionSourcesPanel();
                            _playbackPanel.PerformLayout();
                            this.PerformLayout();
                            LoggingService.Debug("SOURCES", "Sources panel updated", new Dictionary<string, object> {
                                {
                                    "PanelVisible",
                                    _sourcesPanel.Visible},
                                {
                                    "PanelHeight",
                                    _sourcesPanel.Height},
                                {
                                    "PanelLocation",
                                    $"{_sourcesPanel.Location.X}, {_sourcesPanel.Location.Y}"},
                                {
                                    "PanelBounds",
                                    $"{_sourcesPanel.Bounds}"},
                                {
                                    "PlaybackPanelHeight",
                                    _playbackPanel.Height},
                                {
                                    "SourceCount",
                                    visibleSources.Count}});
                        }
                        else {
                            // When every source is hidden the panel disappears, but the manager
                            // icon stays visible so the sources dialog can still be opened.
                            _sourcesPanel.Visible = false;
                            _sourcesManagerIcon.Visible = true;
                            LoggingService.Debug("SOURCES", "All sources hidden, panel hidden", new Dictionary<string, object> {
                                {
                                    "TotalSources",
                                    sources.Count},
                                {
                                    "VisibleSources",
                                    0}});
                        }
                    }
                }));
            }
            catch (Exception ex) {
                LoggingService.Debug("SOURCES_ONLY", "Failed to load sources", new Dictionary<string, object> {
                    {
                        "Error",
                        ex.Message}});
            }
        }
        
        /// <summary>
        /// Loads status, volume, sources and night mode concurrently and updates the UI
        /// </summary>
        
        private async Task LoadStateAsync() {
            // The controller is captured once, so every call below uses the same instance even if
            // _ctrl is cleared in the meantime. The whole load is skipped while a connection is in
            // progress.
            DevialetController controller = _ctrl;
            if (((controller == null) 
                        || _isConnecting)) {
                LoggingService.Debug("LOAD_STATE", "LoadStateAsync skipped", new Dictionary<string, object> {
                    {
                        "ControllerNull",
                        (controller == null)},
                    {
                        "IsConnecting",
                        _isConnecting},
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")}});
                return;
            }
            Stopwatch loadStateStopwatch = Stopwatch.StartNew();
            try {
                LoggingService.Debug("LOAD_STATE", "Starting device state load", new Dictionary<string, object> {
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")},
                    {
                        "ThreadId",
                        Thread.CurrentThread.ManagedThreadId},
                    {
                        "IsMainThread",
                        (this.InvokeRequired == false)}});
                Stopwatch apiCallsStopwatch = Stopwatch.StartNew();
                // All four requests start before any of them is awaited, so they run concurrently.
                // WhenAll throws if any request fails, and the whole load then falls to the catch
                // instead of applying partial results.
                Task<ixteVia.Models.CurrentSourceState> statusTask = controller.GetStatusAsync();
                Task<int> volumeTask = controller.GetVolumeAsync();
                Task<List<Source>> sourcesTask = controller.GetAllSourcesAsync();
                Task<bool?> nightModeTask = controller.GetNightModeAsync();
                await Task.WhenAll(statusTask, volumeTask, sourcesTask, nightModeTask);
                apiCallsStopwatch.Stop();
                ixteVia.Models.CurrentSourceState status = await statusTask;
                int volume = await volumeTask;
                List<Source> allSources = await sourcesTask;
                bool? nightMode = await nightModeTask;
                LoggingService.Debug("LOAD_STATE", "Device data retrieved successfully", new Dictionary<string, object> {
                    {
                        "TotalSources",
                        allSources.Count},
                    {
                        "Volume",
                        volume},
                    {
                        "PlayingState",
                        status.PlayingState},
                    {
                        "CurrentSource",
                        (status.Source?.SourceId ?? "None")},
                    {
                        "NightMode",
                        nightMode?.ToString() ?? "Unknown"},
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")}});
                // Off the UI thread the update is posted with BeginInvoke, which returns at once,
                // so the timing logged below covers the requests and the posting but not the UI
                // update itself. A null night mode result disables the button instead of setting
                // its state.
                if (this.InvokeRequired) {
                    LoggingService.Debug("LOAD_STATE", "Invoking UI update on main thread", new Dictionary<string, object> {
                        {
                            "CurrentThread",
                            Thread.CurrentThread.ManagedThreadId},
                        {
                            "DeviceIP",
                            (_currentIp ?? "Unknown")}});
                    this.BeginInvoke(new System.Action(() => {
                        this.UpdateUIFromState(status, volume, allSources);
                        if (nightMode.HasValue) {
                            this.UpdateNightModeButton(nightMode.Value);
                        }
                        else {
                            _nightModeBtn.Enabled = false;
                        }
                    }));
                }
                else {
                    LoggingService.Debug("LOAD_STATE", "Updating UI on current thread", new Dictionary<string, object> {
                        {
                            "CurrentThread",
                            Thread.CurrentThread.ManagedThreadId},
                        {
                            "DeviceIP",
                            (_currentIp ?? "Unknown")}});
                    // On the UI thread the same update runs inline, so here the recorded duration
                    // includes the UI work.
                    this.UpdateUIFromState(status, volume, allSources);
                    if (nightMode.HasValue) {
                        this.UpdateNightModeButton(nightMode.Value);
                    }
                    else {
                        _nightModeBtn.Enabled = false;
                    }
                }
                loadStateStopwatch.Stop();
                // The IsPlaying metric counts the device as playing only when PlayingState is
                // exactly "play".
                LoggingService.LogPerformanceMetrics("STATE_LOAD", "Complete device state load", loadStateStopwatch.Elapsed, new Dictionary<string, object> {
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")},
                    {
                        "SourcesCount",
                        allSources.Count},
                    {
                        "ApiCallsDurationMs",
                        apiCallsStopwatch.ElapsedMilliseconds},
                    {
                        "Volume",
                        volume},
                    {
                        "IsPlaying",
                        (status.PlayingState == "play")},
                    {
                        "CurrentSource",
                        (status.Source?.SourceId ?? "None")},
                    {
                        "NightModeSupported",
                        nightMode.HasValue}});
                LoggingService.Debug("LOAD_STATE", "LoadStateAsync completed successfully", new Dictionary<string, object> {
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")},
                    {
                        "SourcesCount",
                        allSources.Count},
                    {
                        "TotalDurationMs",
                        loadStateStopwatch.ElapsedMilliseconds},
                    {
                        "ApiCallsDurationMs",
                        apiCallsStopwatch.ElapsedMilliseconds}});
            }
            catch (Exception ex) {
                // Any failure, whether in a request or in the UI update, resets the UI to an empty
                // state with volume 0 and no sources, so old device data is not left on screen.
                // The night mode button's colours are also reset to neutral values.
                loadStateStopwatch.Stop();
                LoggingService.LogPerformanceMetrics("STATE_LOAD_ERROR", "Failed device state load", loadStateStopwatch.Elapsed, new Dictionary<string, object> {
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")},
                    {
                        "ErrorType",
                        ex.GetType().Name},
                    {
                        "ErrorMessage",
                        ex.Message}});
                LoggingService.LogException(ex, "LOAD_STATE", "Error loading device state", new Dictionary<string, object> {
                    {
                        "DeviceIP",
                        (_currentIp ?? "Unknown")},
                    {
                        "ControllerNull",
                        (controller == null)},
                    {
                        "IsConnecting",
                        _isConnecting},
                    {
                        "ThreadId",
                        Thread.CurrentThread.ManagedThreadId},
                    {
                        "DurationMs",
                        loadStateStopwatch.ElapsedMilliseconds}});
                if (this.InvokeRequired) {
                    this.BeginInvoke(new System.Action(() => {
                        this.UpdateUIFromState(new CurrentSourceState(), 0, new List<Source>());
                        _nightModeBtn.BackColor = ThemeManager.CurrentColors.PanelColor;
                        _nightModeBtn.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                    }));
                }
                else {
                    this.UpdateUIFromState(new CurrentSourceState(), 0, new List<Source>());
                    _nightModeBtn.BackColor = ThemeManager.CurrentColors.PanelColor;
                    _nightModeBtn.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                }
            }
        }
    }
}
