/*
 * Builds the device window's control row and its collapsible source list, and runs the background
 * work that keeps them current. A timer-driven poll reloads device state, discovery merges newly
 * found speakers into the saved config, and a status probe queries a speaker's current-device
 * endpoint and caches what it returns. Every source-list action (double-click, Enter and the
 * context menu) reads the selected row's Source tag and goes to shared handlers. Refresh, the poll
 * and the extra Bluetooth reload all go through LoadStateAsync. They do nothing when there is no
 * controller, and the poll also skips while a connection is in progress.
 */
using ixteVia.Services;
using ixteVia.Models;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;

namespace ixteVia.UI
{
    public partial class DeviceForm : Form
    {
        /// <summary>
        /// Lays out the playback and volume controls at fixed pixel positions inside _ctrlPanel.
        /// The top row sits at Top 5 with Left offsets 0, 85, 125, 165 and 205, each one the
        /// previous button's left plus its width plus a 5 px gap (for example 85 + 35 + 5 = 125).
        /// The volume row sits at Top 45 to 50.
        /// </summary>
        private void SetupControlButtons()
        {
            // ▶ Play/Pause - Use emoji with fallback
            string GetUnicodeOrFallback(string unicode, string fallback)
            {
                // A font is created and disposed on every call, so the measurement never holds on
                // to a GDI handle.
                using (Font testFont = new Font("Segoe UI Symbol", 10))
                {
                    // A glyph that measures 18 px wide is kept; one that measures 5 px or less
                    // (for example 0 px when nothing is drawn) is replaced by the fallback text
                    // such as ">".
                    return TextRenderer.MeasureText(unicode, testFont).Width > 5 ? unicode : fallback;
                }
            }
            
            // Play/Pause is the only wide button at 80 px, because its caption joins the glyph
            // with the word "Play".
            _playPauseBtn = new Button {
                Text = GetUnicodeOrFallback("▶\uFE0F", ">") + " Play",
                Enabled = false,
                Width = 80,
                Height = 35,
                Left = 0,
                Top = 5,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                FlatStyle = FlatStyle.Flat
            };
            _playPauseBtn.FlatAppearance.BorderSize = 1;
            _playPauseBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            // These click lambdas have no try/catch of their own, so any error handling for play,
            // mute and track skipping has to come from the awaited method itself.
            _playPauseBtn.Click += async (_, __) => await OnPlayPause();
            UpdatePlayPauseTooltip();

            // 🔇 Mute - Use emoji with fallback
            _muteBtn = new Button {
                Text = GetUnicodeOrFallback("🔇", "M"),
                Enabled = false,
                Width = 35,
                Height = 35,
                Left = 85,
                Top = 5,
                Font = new Font("Segoe UI Symbol", 12F, FontStyle.Regular, GraphicsUnit.Point),
                FlatStyle = FlatStyle.Flat
            };
            _muteBtn.FlatAppearance.BorderSize = 1;
            _muteBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            _muteBtn.Click += async (_, __) => await OnMuteToggle();
            // The mute tooltip starts in the unmuted wording.
            UpdateMuteTooltip(false);
            
            // ⏮️ Previous Track - Use emoji with fallback
            _prevBtn = new Button {
                Text = GetUnicodeOrFallback("⏮\uFE0F", "<<"),
                Enabled = false,
                Width = 35,
                Height = 35,
                Left = 125,
                Top = 5,
                Font = new Font("Segoe UI Symbol", 10F, FontStyle.Regular, GraphicsUnit.Point),
                FlatStyle = FlatStyle.Flat
            };
            _prevBtn.FlatAppearance.BorderSize = 1;
            _prevBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            _prevBtn.Click += async (_, __) => await OnPreviousTrack();
            UpdatePreviousTrackTooltip();
            
            // ⏭️ Next Track - Use emoji with fallback
            _nextBtn = new Button {
                Text = GetUnicodeOrFallback("⏭\uFE0F", ">>"),
                Enabled = false,
                Width = 35,
                Height = 35,
                Left = 165,
                Top = 5,
                Font = new Font("Segoe UI Symbol", 10F, FontStyle.Regular, GraphicsUnit.Point),
                FlatStyle = FlatStyle.Flat
            };
            _nextBtn.FlatAppearance.BorderSize = 1;
            _nextBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            _nextBtn.Click += async (_, __) => await OnNextTrack();
            UpdateNextTrackTooltip();

            // 🌙 Night Mode - Use emoji with fallback
            _nightModeBtn = new Button
            {
                Name = "_nightModeBtn",
                Text = GetUnicodeOrFallback("🌙", "Night"),
                Enabled = false,
                Width = 35,
                Height = 35,
                Left = 205,
                Top = 5,
                Font = new Font("Segoe UI Symbol", 10F, FontStyle.Regular, GraphicsUnit.Point),
                FlatStyle = FlatStyle.Flat,
                BackColor = SystemColors.Control
            };
            _nightModeBtn.FlatAppearance.BorderSize = 1;
            _nightModeBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            _nightModeBtn.Click += async (_, __) => await OnNightModeToggle();
            // Night mode gets a fixed tooltip text instead of an update method like the other
            // buttons.
            _toolTip.SetToolTip(_nightModeBtn, "Toggle night mode");

            // Volume controls with styled buttons
            var volLabel = new Label { Text = "Volume:", AutoSize = true, Left = 0, Top = 50 };
            var volDownBtn = new Button { 
                Text = GetUnicodeOrFallback("🔉", "Vol-"), 
                Width = 30, 
                Height = 25, 
                Left = 55, 
                Top = 45,
                Font = new Font("Segoe UI Symbol", 8F, FontStyle.Regular, GraphicsUnit.Point),
                Enabled = false,
                FlatStyle = FlatStyle.Flat
            };
            volDownBtn.FlatAppearance.BorderSize = 1;
            volDownBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            // Errors from OnVolumeDown are caught here and turned into a status message and a
            // warning log, so they do not escape the async lambda and reach the UI thread as an
            // unhandled exception.
            volDownBtn.Click += async (_, __) => 
            {
                try
                {
                    await OnVolumeDown();
                }
                catch (Exception ex)
                {
                    SetStatus(GetUserFriendlyError(ex, "volume down"));
                    LoggingService.Warning("VOLUME", "Volume down button error", ex);
                }
            };
            _toolTip.SetToolTip(volDownBtn, "Volume down");
            
            // The 0–100 range is the percentage shown in volumeValueLabel. The slider spans x 88
            // to 183, between the two volume buttons, and volUpBtn starts at 186.
            _volumeSlider = new TrackBar { 
                Minimum = 0, 
                Maximum = 100, 
                TickStyle = TickStyle.None, 
                Enabled = false, 
                Width = 95, 
                Height = 25, 
                Left = 88, 
                Top = 45 
            };
            // Scroll is raised only when the user moves the slider, not when Value is set in code.
            // Setting the slider from polled state therefore does not send a volume change back
            // through OnVolumeChangeThrottled.
            _volumeSlider.Scroll += (_, __) => OnVolumeChangeThrottled();
            UpdateVolumeTooltip();
            
            var volUpBtn = new Button { 
                Text = GetUnicodeOrFallback("🔊", "Vol+"), 
                Width = 30, 
                Height = 25, 
                Left = 186, 
                Top = 45,
                Font = new Font("Segoe UI Symbol", 8F, FontStyle.Regular, GraphicsUnit.Point),
                FlatStyle = FlatStyle.Flat
            };
            volUpBtn.FlatAppearance.BorderSize = 1;
            volUpBtn.FlatAppearance.BorderColor = ThemeManager.CurrentColors.MutedColor;
            volUpBtn.Click += async (_, __) => 
            {
                try
                {
                    await OnVolumeUp();
                }
                catch (Exception ex)
                {
                    SetStatus(GetUserFriendlyError(ex, "volume up"));
                    LoggingService.Warning("VOLUME", "Volume up button error", ex);
                }
            };
            _toolTip.SetToolTip(volUpBtn, "Volume up");
            
            // Shows "0%" until the slider's first ValueChanged.
            var volumeValueLabel = new Label { 
                Text = "0%", 
                AutoSize = true, 
                Left = 219, 
                Top = 50 
            };
            
            // Add tooltip updates for master volume changes
            _volumeSlider.ValueChanged += (_, __) => 
            {
                volumeValueLabel.Text = $"{_volumeSlider.Value}%";
                UpdateVolumeTooltip();
                
                // Update tray tooltip when master volume changes while minimized
                if (_minimizedToTray)
                {
                    UpdateTrayTooltip(null, EventArgs.Empty);
                }
            };

            // Every control here has an absolute position, so the order of this list changes only
            // z-order, not layout.
            _ctrlPanel.Controls.AddRange(new Control[] {
                _playPauseBtn, _muteBtn, _prevBtn, _nextBtn, _nightModeBtn,
                volLabel, volDownBtn, _volumeSlider, volUpBtn, volumeValueLabel
            });
        }

        /// <summary>
        /// Builds the sources panel from the persisted collapsed flag. When collapsed, the panel
        /// uses _collapsedSourcesPanelHeight, the header arrow points right and the list is hidden.
        /// When expanded, the panel is 200 px tall and the arrow points down.
        /// </summary>
        private void SetupSourcesPanel()
        {
            _isSourcesPanelCollapsed = ixteVia.Services.ConfigManager.Config.MainWindow.SourcesPanelCollapsed;
            
            _sourcesPanel = new Panel {
                Dock = DockStyle.None,
                Height = _isSourcesPanelCollapsed ? _collapsedSourcesPanelHeight : 200,
                Width = 250,
                Visible = true,
                Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(5, 150),
                BackColor = SystemColors.Window
            };

            // The 28 px header stays visible in both states and holds the clickable title and the
            // right-docked menu icon.
            Panel headerPanel = new Panel {
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(0, 0, 0, 2),
                BackColor = SystemColors.Control
            };

            _sourcesLabel = new Label {
                Text = _isSourcesPanelCollapsed ? "▶ Available Sources:" : "▼ Available Sources:",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, 5),
                Dock = DockStyle.Left,
                Cursor = Cursors.Hand
            };
            _sourcesLabel.Click += OnSourcesLabelClick;
            
            _toolTip.SetToolTip(_sourcesLabel, "Click to expand/collapse sources");

            _sourcesManagerIcon = new Label
            {
                Text = "☰",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                AutoSize = true,
                Cursor = Cursors.Hand,
                Dock = DockStyle.Right,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Visible = false
            };
            _toolTip.SetToolTip(_sourcesManagerIcon, "☰ More options");
            _sourcesManagerIcon.Click += OnSourcesManagerIconClick;

            headerPanel.Controls.Add(_sourcesLabel);
            headerPanel.Controls.Add(_sourcesManagerIcon);
            

            // This list serves as SmallImageList, so every source row gets a 32×32 icon at 32-bit
            // depth.
            _sourceIconsList = new ImageList {
                ImageSize = new Size(AppConstants.UI.SOURCE_ICON_SIZE, AppConstants.UI.SOURCE_ICON_SIZE),
                ColorDepth = ColorDepth.Depth32Bit,
                TransparentColor = Color.Transparent
            };

            _sourcesList = new ListView {
                View = View.Details,
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                GridLines = false,
                HeaderStyle = ColumnHeaderStyle.None,
                BorderStyle = BorderStyle.None,
                OwnerDraw = false,
                SmallImageList = _sourceIconsList,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Font = new Font("Segoe UI", 9),
                UseCompatibleStateImageBehavior = false,
                Scrollable = true
            };
            // Three unnamed columns hold the icon, the name and a narrow trailing field. Their 260
            // px total starts wider than the 250 px panel, and ResizeSourcesListColumns runs again
            // on every panel size change.
            _sourcesList.Columns.Add("", 40);
            _sourcesList.Columns.Add("", 170);
            _sourcesList.Columns.Add("", 50);
            
            // Double-click does no selection check here, unlike the Enter key handler below, which
            // requires a selected item before switching.
            _sourcesList.MouseDoubleClick += async (_, e) => 
            {
                await SwitchToSelectedSource();
            };

            _sourcesList.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter && _sourcesList.SelectedItems.Count > 0)
                {
                    // Marking the key as handled stops the ListView from also doing its own Enter
                    // processing.
                    e.Handled = true;
                    await SwitchToSelectedSource();
                }
            };
            
            // Items are added in a fixed order: 0 Switch, 1 separator, 2 Hide, 3 Rename, 4
            // separator, 5 Bluetooth pairing, 6 separator, 7 Manage, 8 Refresh. The Opening
            // handler refers to the separators by index 1, 4 and 6, so inserting or reordering
            // items means updating those indexes.
            var sourcesContextMenu = CreateContextMenu();
            
            var switchToSourceItem = new ToolStripMenuItem("Switch to Source", CreateMenuIcon("▶", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) =>  
            {
                await SwitchToSelectedSource();
            });
            // ShortcutKeyDisplayString only shows the text in the menu; it does not bind Enter,
            // F2, Ctrl+B, Ctrl+S or F5 to anything.
            switchToSourceItem.ShortcutKeyDisplayString = "Enter";
            sourcesContextMenu.Items.Add(switchToSourceItem);
            
            sourcesContextMenu.Items.Add(new ToolStripSeparator());

            var hideSourceItem = new ToolStripMenuItem("Hide Source", CreateMenuIcon("🚫", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) => 
            {
                await HideSelectedSource();
            });
            sourcesContextMenu.Items.Add(hideSourceItem);
            
            var renameSourceItem = new ToolStripMenuItem("Rename Source", CreateMenuIcon("✏\uFE0F", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) => 
            {
                // Rename does nothing unless the selected row is tagged with a Source. It passes
                // that source's id together with true, while the Manage item below passes false.
                if (_sourcesList.SelectedItems.Count > 0 && _sourcesList.SelectedItems[0].Tag is ixteVia.Models.Source source)
                {
                    await OnManageSourcesClicked(source.SourceId, true);
                }
            });
            renameSourceItem.ShortcutKeyDisplayString = "F2";
            sourcesContextMenu.Items.Add(renameSourceItem);
            
            sourcesContextMenu.Items.Add(new ToolStripSeparator());

            var bluetoothPairingItem = new ToolStripMenuItem("Enable Bluetooth Pairing", CreateMenuIcon("🪄", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) => 
            {
                await OnBluetoothPairing();
            });
            bluetoothPairingItem.ShortcutKeyDisplayString = "Ctrl+B";
            sourcesContextMenu.Items.Add(bluetoothPairingItem);
            sourcesContextMenu.Items.Add(new ToolStripSeparator());
            var manageSourcesItem = new ToolStripMenuItem("Manage Sources...", CreateMenuIcon("🎛", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) =>  
            {
                // Manage still opens with no selection and passes a null source id in that case.
                string selectedSourceId = null;
                if (_sourcesList.SelectedItems.Count > 0 && _sourcesList.SelectedItems[0].Tag is ixteVia.Models.Source source)
                {
                    selectedSourceId = source.SourceId;
                }
                await OnManageSourcesClicked(selectedSourceId, false);
            });
            manageSourcesItem.ShortcutKeyDisplayString = "Ctrl+S";
            sourcesContextMenu.Items.Add(manageSourcesItem);
            
            var refreshSourcesItem = new ToolStripMenuItem("Refresh Sources", CreateMenuIcon("🔄", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) => 
            {
                await OnRefreshSourcesClicked();
            });
            refreshSourcesItem.ShortcutKeyDisplayString = "F5";
            sourcesContextMenu.Items.Add(refreshSourcesItem);
  
            // Item visibility is recomputed each time the menu opens. Switch, Hide, Rename and
            // their separators at index 1 and 4 need a selected row. Bluetooth pairing and
            // separator 6 need any listed source, selected or not, whose Type equals "Bluetooth"
            // ignoring case. For example, with no selection and one Bluetooth source listed, the
            // menu shows only pairing, a separator, Manage and Refresh.
            sourcesContextMenu.Opening += (s, e) => 
            {
                var hasSelection = _sourcesList.SelectedItems.Count > 0;
                
                switchToSourceItem.Visible = hasSelection;
                sourcesContextMenu.Items[1].Visible = hasSelection;
                hideSourceItem.Visible = hasSelection;
                renameSourceItem.Visible = hasSelection;
                sourcesContextMenu.Items[4].Visible = hasSelection;
                
                bool hasBluetoothSource = false;
                foreach (ListViewItem item in _sourcesList.Items)
                {
                    // A source with a null Type makes the comparison yield null, and null == true
                    // is false, so that source is skipped.
                    if (item.Tag is ixteVia.Models.Source source && 
                        source.Type?.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        hasBluetoothSource = true;
                        break;
                    }
                }
                
                bluetoothPairingItem.Visible = hasBluetoothSource;
                sourcesContextMenu.Items[6].Visible = hasBluetoothSource;
            };
            
            _sourcesList.ContextMenuStrip = sourcesContextMenu;

            _sourcesPanel.SizeChanged += (s, e) => ResizeSourcesListColumns();

            // Only the list is hidden when collapsed; the header stays so it can be clicked to
            // expand the panel again.
            _sourcesList.Visible = !_isSourcesPanelCollapsed;

           

            // The order of these two Add calls matters for docking. WinForms docks controls from
            // the last added to the first, so the header is docked first and takes the top 28 px,
            // and the Fill-docked list gets the space left below it.
            _sourcesPanel.Controls.Add(_sourcesList);
            _sourcesPanel.Controls.Add(headerPanel);
        }
        
        /// <summary>
        /// Does nothing without a controller. Otherwise it reloads the whole device state through
        /// LoadStateAsync and reports the start, the success or the exception message on the status
        /// line.
        /// </summary>
        private async Task OnRefreshSourcesClicked()
        {
            if (_ctrl == null)
                return;

            try
            {
                SetStatus("Refreshing sources...");
                await LoadStateAsync();
                SetStatus("Sources refreshed");
            }
            catch (Exception ex)
            {
                SetStatus("Refresh failed: " + ex.Message);
                LoggingService.LogException(ex, "REFRESH_SOURCES", "Failed to refresh sources");
            }
        }
        
        /// <summary>
        /// Timer tick handler, declared async void because event handlers must return void. Each
        /// guard makes the tick a no-op: polling disabled, no controller, or a connection in
        /// progress.
        /// </summary>
        private async void PollDeviceStateAsync(object sender, EventArgs e)
        {
            if (!_pollingEnabled)
                return;
                
            if (_ctrl == null)
                return;
                
            if (_isConnecting)
                return;
                
            var pollingStopwatch = Stopwatch.StartNew();
            try
            {
                // The interval is read from _pollTimer before the load, so the logged value is the
                // one this tick was scheduled with.
                LoggingService.LogPollingMetrics(_currentIp ?? "unknown", 1, TimeSpan.FromMilliseconds(_pollTimer.Interval));
                // Because of ConfigureAwait(false), the code after this await can run on a
                // thread-pool thread instead of the UI thread.
                await LoadStateAsync().ConfigureAwait(false);
                
                pollingStopwatch.Stop();
                LoggingService.LogPerformanceMetrics("POLLING", "Device state poll", pollingStopwatch.Elapsed,
                    new Dictionary<string, object>
                    {
                        {"DeviceIP", _currentIp ?? "unknown"},
                        {"PollingIntervalMs", _pollTimer.Interval},
                        {"SourceType", _currentSourceType ?? "unknown"},
                        {"IsPlaying", _isPlaying}
                    });
                
                // While a Bluetooth source is playing, each poll schedules one extra reload 2 s
                // later in a fire-and-forget task. With a 5000 ms timer interval, state is loaded
                // at 0 s and 2 s of every 5 s cycle.
                if (_currentSourceType?.ToLowerInvariant() == "bluetooth" && _isPlaying)
                {
                    _ = Task.Delay(2000).ContinueWith(async _ =>
                    {
                        try
                        {
                            // The guards are checked again after the delay, because polling may
                            // have been disabled, the controller cleared or the source changed
                            // while waiting.
                            if (_pollingEnabled && _ctrl != null && !_isConnecting)
                            {
                                if (_currentSourceType?.ToLowerInvariant() == "bluetooth")
                                {
                                    LoggingService.Verbose("BLUETOOTH_POLLING", "Extra Bluetooth metadata refresh");
                                    await LoadStateAsync().ConfigureAwait(false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The lambda catches its own errors. ContinueWith with an async lambda
                            // returns a task that holds another task, and the discarded outer task
                            // would not surface failures from the inner one.
                            LoggingService.Warning("BLUETOOTH_POLLING", "Error during Bluetooth metadata refresh", null, 
                                new Dictionary<string, object> { {"Error", ex.Message} });
                        }
                    });
                }
            }
            catch (ObjectDisposedException)
            {
                // ObjectDisposedException is stopped silently, since it can come from the window
                // or its resources being disposed while the await was pending.
                pollingStopwatch.Stop();
            }
            catch (Exception ex)
            {
                pollingStopwatch.Stop();
                LoggingService.LogPerformanceMetrics("POLLING_ERROR", "Device state poll failed", pollingStopwatch.Elapsed,
                    new Dictionary<string, object>
                    {
                        {"DeviceIP", _currentIp ?? "unknown"},
                        {"PollingIntervalMs", _pollTimer.Interval},
                        {"ErrorType", ex.GetType().Name},
                        {"ErrorMessage", ex.Message}
                    });
                LoggingService.Warning("POLLING", "Error during device polling", ex);
            }
        }
        
        /// <summary>
        /// Click handler for discovery. A disposal during the await ends it quietly; any other
        /// error is logged and shown in plain wording.
        /// </summary>
        private async void OnDiscoverClicked(object sender, EventArgs e)
        {
            try
            {
                await DiscoverDevices().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                LoggingService.Error("DISCOVERY", "Failed to discover devices", ex);
                SetStatus(GetUserFriendlyError(ex, "discovery"));
            }
        }

        /// <summary>
        /// Listens for two seconds for speakers. If none answer, it offers manual entry. Otherwise
        /// it merges the results into the saved device names, saves the config and reloads the
        /// device list.
        /// </summary>
        private async Task DiscoverDevices()
        {
            SetStatus("Discovering devices on network…");
            try
            {
                var found = await DeviceDiscoveryService.DiscoverAsync(TimeSpan.FromSeconds(2));
                if (found.Count == 0)
                {
                    SetStatus("No devices found via network discovery.");
                    
                    // The modal Yes/No prompt is the only route to manual entry from this method.
                    var result = MessageBox.Show(
                        "No Devialet devices found via automatic network discovery.\n\n" +
                        "Would you like to manually enter a device IP address?",
                        "Manual Device Entry",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question
                    );
                    
                    if (result == DialogResult.Yes)
                    {
                        await AddManualDevice();
                    }
                }
                else
                {
                    int newDevicesCount = 0;
                    foreach (var (ip, name) in found.OrderBy(d => d.Item2))
                    {
                        if (!ConfigManager.Config.DeviceNames.ContainsKey(ip))
                        {
                            ConfigManager.Config.DeviceNames[ip] = name;
                            newDevicesCount++;
                        }
                    }
                    
                    // The config is saved and the list reloaded even when nothing new was added.
                    await ConfigManager.SaveAsync();
                    await LoadSavedDevices();
                    
                    SetStatus(newDevicesCount > 0 
                        ? $"Found {newDevicesCount} new devices. Total: {ConfigManager.Config.DeviceNames.Count} devices."
                        : $"No new devices found. Total: {ConfigManager.Config.DeviceNames.Count} devices.");
                }
            }
            catch (Exception ex)
            {
                // Errors raised inside the try end here, so the only call that can throw out to
                // OnDiscoverClicked is the SetStatus call before the try.
                SetStatus("Discovery error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// The row is tagged with the string "placeholder" instead of a device object, which is how
        /// it differs from real device rows. Three empty subitems give it cells in the following
        /// columns.
        /// </summary>
        private void AddPlaceholderItem()
        {
            var placeholderItem = new ListViewItem("Right-click here for options...")
            {
                Tag = "placeholder",
                ForeColor = SystemColors.GrayText,
                Font = new Font(_deviceList.Font, FontStyle.Italic)
            };
            placeholderItem.SubItems.Add("");
            placeholderItem.SubItems.Add("");
            placeholderItem.SubItems.Add("");
            
            // Off the UI thread the add is queued with BeginInvoke, which does not wait, so the
            // row may appear after this method returns. The item itself is still created on the
            // calling thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    _deviceList.Items.Add(placeholderItem);
                }));
            }
            else
            {
                _deviceList.Items.Add(placeholderItem);
            }
        }

        /// <summary>
        /// Works only once the list has a window handle and is in Details view. Invalidate marks
        /// the list for repaint and Update paints it right away instead of waiting for the message
        /// loop.
        /// </summary>
        private void ApplyDeviceListSpacing()
        {
            if (_deviceList.IsHandleCreated)
            {
                if (_deviceList.View == View.Details)
                {
                    _deviceList.Invalidate();
                    _deviceList.Update();
                }
            }
        }
        
        /// <summary>
        /// Sets _hasAutoConnectedOnStartup on both success and failure. A failure sets the status,
        /// writes a warning log that stores deviceName in both the IP and Name fields, and shows a
        /// modal notice.
        /// </summary>
        private void UpdateAutoConnectStatus(bool success, string deviceName)
        {
            _hasAutoConnectedOnStartup = true;
            
            if (success)
            {
                SetStatus("Auto-connected to " + deviceName);
                LoggingService.Info("AUTO_CONNECT", "Successfully auto-connected to " + deviceName);
            }
            else
            {
                SetStatus("Auto-connect failed: " + deviceName + " is not reachable");
                LoggingService.Warning("AUTO_CONNECT", "Auto-connect failed - device not reachable: " + deviceName, null,
                    new Dictionary<string, object>
                    {
                        {"DeviceIP", deviceName},
                        {"DeviceName", deviceName}
                    });
                
                MessageBox.Show($"Auto-connect failed: '{deviceName}' is not reachable.\n\nReturning to device discovery.",
                                "Auto-Connect Failed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        
        /// <summary>
        /// Returns "Online" for any HTTP success status, even when the body cannot be parsed. It
        /// returns "Offline" for any other status and for any exception, including the 3-second
        /// timeout.
        /// </summary>
        private async Task<string> CheckDeviceStatusAsync(string ip)
        {
            try
            {
                var client = HttpClientService.GetClient(ip);
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(AppConstants.UI.API_TIMEOUT_SECONDS)))
                {
                    // When the cancellation source times out, the request is cancelled and the
                    // exception it throws falls through to the outer catch, which returns
                    // "Offline".
                    using var response = await client.GetAsync($"http://{ip}/ipcontrol/v1/devices/current", cts.Token);
                    LoggingService.Verbose("POLLING", $"Device {ip} status check response", new Dictionary<string, object>
                    {
                        {"StatusCode", (int)response.StatusCode},
                        {"IsSuccess", response.IsSuccessStatusCode},
                        {"ReasonPhrase", response.ReasonPhrase ?? "Unknown"}
                    });
                    
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var responseContent = await response.Content.ReadAsStringAsync();
                            // DeserializeObject returns null for an empty body or a literal null,
                            // and in that case the cache is left unchanged.
                            var deviceInfo = JsonConvert.DeserializeObject<DeviceApiResponse>(responseContent);
                            if (deviceInfo != null)
                            {
                                // Replaces the whole cache entry for this IP and stamps it with
                                // local time. The firmware version stays null when Release is
                                // missing.
                                ConfigManager.Config.DeviceInfoCache[ip] = new DeviceInfoCache
                                {
                                    DeviceId = deviceInfo.DeviceId,
                                    SystemId = deviceInfo.SystemId,
                                    GroupId = deviceInfo.GroupId,
                                    Model = deviceInfo.Model,
                                    Serial = deviceInfo.Serial,
                                    FirmwareVersion = deviceInfo.Release?.Version,
                                    PowerRating = deviceInfo.PowerRating,
                                    IsSystemLeader = deviceInfo.IsSystemLeader,
                                    LastUpdated = DateTime.Now
                                };
                                // Flags the config as changed without saving it here, so this
                                // probe does no file writes of its own.
                                ConfigManager.MarkDirty();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse or caching failure is only logged and does not change the
                            // returned "Online".
                            LoggingService.Warning("DEVICE", $"Failed to parse device info for caching: {ex.Message}");
                        }
                        
                        return "Online";
                    }
                    else
                    {
                        return "Offline";
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Verbose("POLLING", $"Device {ip} status check failed: {ex.Message}");
                return "Offline";
            }
        }
    }
}
