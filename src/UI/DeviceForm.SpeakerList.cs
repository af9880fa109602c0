/*
 * Manages the speaker list on the main form. It checks every listed unit's status in parallel,
 * repaints rows and tooltips from those results and from cached unit details, and handles the
 * keyboard, mouse and context-menu commands that rename, hide, favourite, add or reload units.
 * Every list row carries the unit's IP address in its Tag, and the string "placeholder" marks the
 * row shown when no units exist; each command reads that Tag before acting. Renames, hides,
 * favourites and manual additions are written straight into ConfigManager.Config and then saved.
 * ConnectToDevice is the single connection path for keyboard, double-click, startup auto-connect
 * and command-line entry: it blocks overlapping attempts with _isConnecting, records the connected
 * address in _currentIp, swaps the list for the playback panel, loads sources and state, and only
 * then starts the poll timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ixteVia.Models;
using ixteVia.Services;

namespace ixteVia.UI
{
    /// <summary>
    /// Partial class containing device management functionality including discovery, status, and connections.
    /// </summary>
    public partial class DeviceForm
    {
        /// <summary>
        /// Refreshes and updates the connection status of all devices in the list.
        /// </summary>
        private async Task RefreshDeviceStatuses()
        {
            // An empty list means there is nothing to check, so no tasks start and no rows are
            // repainted.
            if (_deviceList.Items.Count == 0) return;

            try
            {
                // Each task pairs the IP with its status, so results can be matched back to rows
                // even though checks finish in any order.
                var statusTasks = new List<Task<(string deviceIp, string status)>>();

                foreach (ListViewItem item in _deviceList.Items)
                {
                    // Rows whose Tag is not a string are skipped and get no status check.
                    if (item.Tag is not string deviceIp) continue;

                    // Task.Run starts each check on the thread pool, so all checks run at once and
                    // the total wait is about the slowest single check rather than the sum of all
                    // of them.
                    var task = Task.Run(async () =>
                    {
                        var status = await CheckDeviceStatusAsync(deviceIp);
                        return (deviceIp, status);
                    });
                    statusTasks.Add(task);
                }

                // WhenAll keeps the order in which the tasks were added. If any check throws, this
                // await throws, the catch below logs it, and every row stays unchanged for this
                // pass.
                var results = await Task.WhenAll(statusTasks);

                // Update UI on main thread
                if (InvokeRequired)
                {
                    // The code after the await may be on a pool thread, so the row update is
                    // posted to the UI thread; BeginInvoke queues it and does not wait for it to
                    // finish.
                    BeginInvoke(() => UpdateDeviceListStatuses(results));
                }
                else
                {
                    UpdateDeviceListStatuses(results);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the caller never sees an exception from this
                // method.
                LoggingService.Error("REFRESH", "Failed to refresh device statuses", ex);
            }
        }

        /// <summary>
        /// Updates the device list with the latest status information.
        /// </summary>
        private void UpdateDeviceListStatuses(IEnumerable<(string ip, string status)> statuses)
        {
            // Builds a lookup keyed by IP. ToDictionary requires each IP to appear only once among
            // the results.
            var statusDict = statuses.ToDictionary(s => s.ip, s => s.status);

            foreach (ListViewItem item in _deviceList.Items)
            {
                if (item.Tag is not string deviceIp) continue;

                // *** PRIORITIZE CONNECTED STATUS ***
                string currentStatus;
                // The unit at _currentIp always shows Connected, even if its check failed or it is
                // missing from the results. Example: results {A: Online, B: Offline} with
                // _currentIp = B shows B as Connected, and a row C that is absent from the results
                // shows Offline.
                if (deviceIp == _currentIp)
                {
                    // If this is the device we're connected to, always show "Connected"
                    currentStatus = "Connected";
                }
                else
                {
                    // For other devices, use the status from the status check
                    currentStatus = statusDict.TryGetValue(deviceIp, out var status) ? status : "Offline";
                }

                // The raw status string chooses both the display text and the icon. The icon text
                // is what the code below compares to detect a change.
                var statusDisplay = AppConstants.DeviceStatus.GetStatusDisplay(currentStatus);
                var statusIcon = AppConstants.DeviceStatus.GetStatusIcon(currentStatus);

                // Update tooltip with enhanced information
                var cachedInfo = ConfigManager.Config.DeviceInfoCache?.GetValueOrDefault(deviceIp);
                // The tooltip is rebuilt from scratch on every pass, whereas colours change only
                // when the icon changes.
                var tooltipText = $"IP Address: {deviceIp}\nStatus: {statusDisplay}";

                // Add cached device info to tooltip
                if (cachedInfo != null)
                {
                    // Each cached field is added only when it is non-empty, so unknown details
                    // leave no blank lines.
                    if (!string.IsNullOrEmpty(cachedInfo.Model))
                        tooltipText += $"\nModel: {cachedInfo.Model}";
                    if (!string.IsNullOrEmpty(cachedInfo.PowerRating))
                        tooltipText += $"\nPower: {cachedInfo.PowerRating}";
                    if (!string.IsNullOrEmpty(cachedInfo.FirmwareVersion))
                        tooltipText += $"\nFirmware: {cachedInfo.FirmwareVersion}";
                    if (!string.IsNullOrEmpty(cachedInfo.Serial))
                        tooltipText += $"\nSerial: {cachedInfo.Serial}";
                    // IsSystemLeader is a nullable bool: true and false each add a role line, and
                    // null adds none.
                    if (cachedInfo.IsSystemLeader == true)
                        tooltipText += "\nRole: 🧠 System Leader";
                    else if (cachedInfo.IsSystemLeader == false)
                        tooltipText += "\nRole: System Member";
                }

                // Assigned on every pass, so cache updates appear in the tooltip on the next
                // refresh even when the status is the same.
                item.ToolTipText = tooltipText;

                // Update status icon with enhanced color coding
                if (item.SubItems[2].Text != statusIcon) // Status column (now index 2)
                {
                    // Colours and font are reassigned only when the icon text in column 2 changes,
                    // so a row whose status is unchanged keeps its current styling. Column 1 holds
                    // the name.
                    item.SubItems[2].Text = statusIcon;

                    // Enhanced color coding based on connection status
                    if (currentStatus == "Connected")
                    {
                        // Connected device gets special highlighting
                        item.ForeColor = ThemeManager.CurrentColors.AccentColor; // Theme-aware highlight
                        // new Font(item.Font, style) copies the current font with only its style
                        // replaced, so each status change builds a new Font object.
                        item.Font = new Font(item.Font, FontStyle.Bold); // Make it bold
                        // The name cell and the status cell get their own colours because sub-item
                        // colours are set separately from the row's ForeColor.
                        item.SubItems[1].ForeColor = ThemeManager.CurrentColors.AccentColor; // Name in theme highlight
                        item.SubItems[2].ForeColor = ThemeManager.CurrentColors.AccentColor; // Status highlight
                    }
                    else if (currentStatus == "Online")
                    {
                        // Online devices get normal highlighting
                        item.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                        // Online rows go back to regular text, and only the status cell uses the
                        // theme's success colour.
                        item.Font = new Font(item.Font, FontStyle.Regular);
                        item.SubItems[1].ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                        item.SubItems[2].ForeColor = ThemeManager.CurrentColors.SuccessColor;
                    }
                    else
                    {
                        // Offline devices get muted colors
                        item.ForeColor = ThemeManager.CurrentColors.MutedColor;
                        // Any status other than Connected or Online, including Offline and unknown
                        // values, falls through to this muted styling.
                        item.Font = new Font(item.Font, FontStyle.Regular);
                        item.SubItems[1].ForeColor = ThemeManager.CurrentColors.MutedColor;
                        item.SubItems[2].ForeColor = ThemeManager.CurrentColors.ErrorColor;
                    }
                }
            }
        }

        /// <summary>
        /// Checks for and attempts to auto-connect to a favorite device on startup.
        /// </summary>
        private async Task CheckAutoConnect(List<KeyValuePair<string, string>> visibleDevices, List<string> favoriteDevices)
        {
            // Check for auto-connect on startup - enhanced to verify online status
            if (!_hasAutoConnectedOnStartup && favoriteDevices.Count > 0)
            {
                // Does nothing when _hasAutoConnectedOnStartup is already set or there are no
                // favourites. The first entry of visibleDevices, in that list's order, whose IP is
                // a favourite is chosen. Example: visible [A, B, C] with favourites [C, B] chooses
                // B. With no match, FirstOrDefault returns a default pair whose Key is null, and
                // the next check catches that.
                var favoriteDevice = visibleDevices.FirstOrDefault(d => favoriteDevices.Contains(d.Key));
                if (!string.IsNullOrEmpty(favoriteDevice.Key))
                {
                    var deviceIp = favoriteDevice.Key;
                    var deviceName = favoriteDevice.Value;

                    SetStatus($"Auto-connecting to favorite: {deviceName}...");
                    LoggingService.Info("AUTO_CONNECT", $"Auto-connecting to favorite device: {deviceName}",
                        new Dictionary<string, object>
                        {
                            ["DeviceIP"] = deviceIp,
                            ["DeviceName"] = deviceName,
                            ["TotalVisibleDevices"] = visibleDevices.Count,
                            ["TotalFavorites"] = favoriteDevices.Count
                        });

                    try
                    {
                        // Verify device is online before attempting connection
                        var deviceStatus = await CheckDeviceStatusAsync(deviceIp);
                        // Only the exact string "Online" goes on to connect. Any other status is
                        // logged and the method returns without a dialog.
                        if (deviceStatus != "Online")
                        {
                            LoggingService.Warning("AUTO_CONNECT", $"Favorite device '{deviceName}' is {deviceStatus}, skipping auto-connect");
                            SetStatus($"Auto-connect skipped: '{deviceName}' is offline");
                            return;
                        }

                        // Passes the configured preferred namespace explicitly. This is the same
                        // setting ConnectToDevice falls back to when it gets null.
                        var preferredNamespace = ConfigManager.Config.PreferredNamespace;
                        await ConnectToDevice(deviceIp, preferredNamespace);
                        // ConnectToDevice handles its own errors, so success is read from the
                        // address it connected to.
                        UpdateAutoConnectStatus(_currentIp == deviceIp, deviceName);
                    }
                    catch (Exception autoConnectEx)
                    {
                        // Errors from the status check or from UpdateAutoConnectStatus land here.
                        // The user is told in both the status bar and a warning dialog, and the
                        // list stays on screen.
                        SetStatus($"Auto-connect failed: {autoConnectEx.Message}");
                        LoggingService.LogException(autoConnectEx, "AUTO_CONNECT",
                            $"Auto-connect failed for {deviceName}",
                            new Dictionary<string, object>
                            {
                                ["DeviceIP"] = deviceIp,
                                ["DeviceName"] = deviceName
                            });
                        MessageBox.Show($"Auto-connect failed: {autoConnectEx.Message}\n\nReturning to device discovery.",
                            "Auto-Connect Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Shows a dialog to manually add a device by IP address.
        /// </summary>
        private async Task AddManualDevice()
        {
            // The prompt is prefilled with a partial address so the user only types the rest.
            var ipAddress = InputBox.Show("Manual Device Entry", "Enter the IP address of your Devialet device:", "192.168.1.");
            // Null, empty or whitespace-only input adds nothing, and neither does text that is
            // not an IP address, such as the prefilled partial one.
            if (!string.IsNullOrWhiteSpace(ipAddress) && System.Net.IPAddress.TryParse(ipAddress.Trim(), out _))
            {
                var cleanIp = ipAddress.Trim();
                var deviceName = $"Manual Device ({cleanIp})";

                // Adding the address to DeviceNames is what makes it a saved device. Any existing
                // name for the same IP is overwritten with the generated one.
                ConfigManager.Config.DeviceNames[cleanIp] = deviceName;
                // Saved before LoadSavedDevices so that the reload already sees the new entry.
                await ConfigManager.SaveAsync();

                await LoadSavedDevices();
                SetStatus($"Added manual device: {deviceName}");
            }
        }

        /// <summary>
        /// Attempts to auto-connect to a device specified via command-line argument.
        /// </summary>
        private async Task AutoConnectToDevice(string ipAddress)
        {
            try
            {
                SetStatus($"Auto-connecting to {ipAddress}...");
                LoggingService.Info("CMD", $"Auto-connecting to device from command line: {ipAddress}");

                // Uses the same connection path as choosing a unit from the list, with the
                // configured namespace. ConnectToDevice reports its own failures and sets
                // _currentIp only on success.
                await ConnectToDevice(ipAddress, ConfigManager.Config.PreferredNamespace);
                if (_currentIp == ipAddress) SetStatus($"Connected to {ipAddress}");
            }
            catch (Exception ex)
            {
                SetStatus($"Auto-connect failed: {ex.Message}");
                LoggingService.Error("CMD", "Auto-connect failed", ex);

                // Only errors that ConnectToDevice does not handle itself reach this dialog.
                MessageBox.Show($"Failed to connect to {ipAddress}:\n{ex.Message}",
                                "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles configuration reload events from external changes.
        /// </summary>
        private void OnConfigReloaded(AppConfig newConfig)
        {
            // Called with the freshly loaded config. The device-list refresh reads
            // ConfigManager.Config through LoadSavedDevices, while the interval and hotkeys below
            // come from newConfig.
            try
            {
                // If we're in device selection mode, refresh the device list with new configuration
                if (!_playbackPanel.Visible && _deviceList.Visible)
                {
                    // Use Task.Run to avoid blocking the UI thread during refresh
                    Task.Run(async () =>
                    {
                        // Runs fire-and-forget on the thread pool and only while the list, not the
                        // playback panel, is showing. Nothing observes this task, so every error
                        // must be caught inside it.
                        try
                        {
                            // Update status on main thread
                            if (!IsDisposed && InvokeRequired)
                                Invoke(() => SetStatus("Configuration updated externally, refreshing device list..."));
                            else
                                SetStatus("Configuration updated externally, refreshing device list...");

                            // Reload devices with the new configuration (background thread safe)
                            await LoadSavedDevices().ConfigureAwait(false);

                            // Reset status on main thread
                            if (!IsDisposed && InvokeRequired)
                                Invoke(() => SetStatus("Device list refreshed from updated configuration"));
                            else
                                SetStatus("Device list refreshed from updated configuration");
                        }
                        catch (Exception ex)
                        {
                            // Log any errors that occur during the refresh
                            LoggingService.Warning("CONFIG_RELOAD", $"Error refreshing device list", ex);

                            // Update status to show an error occurred
                            if (!IsDisposed && InvokeRequired)
                                Invoke(() => SetStatus("Configuration updated, but failed to refresh device list"));
                            else
                                SetStatus("Configuration updated, but failed to refresh device list");
                        }
                    });
                }

                // If polling interval changed, restart the timer
                if (_pollTimer.Interval != newConfig.PollingIntervalSeconds * 1000)
                {
                    // The config stores seconds and the timer uses milliseconds, so 5 becomes
                    // 5000. Nothing is assigned when the value is unchanged.
                    var newInterval = newConfig.PollingIntervalSeconds * 1000;
                    // The timer is changed on the UI thread; BeginInvoke queues the change without
                    // waiting.
                    if (!IsDisposed && InvokeRequired)
                        BeginInvoke(() => _pollTimer.Interval = newInterval);
                    else
                        _pollTimer.Interval = newInterval;
                }

                // Handle global hotkey changes
                if (!IsDisposed && InvokeRequired)
                    BeginInvoke(() => HandleGlobalHotkeyConfigChange(newConfig));
                else
                    HandleGlobalHotkeyConfigChange(newConfig);
            }
            catch (ObjectDisposedException)
            {
                // Form was disposed, ignore
            }
            catch (Exception ex)
            {
                // Other errors are logged as warnings, so a failed reload leaves the form running.
                // ObjectDisposedException above is dropped silently because the form is closing.
                LoggingService.Warning("CONFIG_RELOAD", "Error handling config reload", ex);
            }
        }

        /// <summary>
        /// Key map: Enter connects, F2 renames, Delete hides, F5 reloads the saved list and Space
        /// toggles favourite; other keys pass through untouched. Only the first selected row is
        /// used; F5 needs none, so it also reloads a list with no row or only the placeholder.
        /// As an async void handler, it returns to the caller at its first await, so each key is
        /// marked handled before it.
        /// </summary>
        private async void OnDeviceListKeyDown(object? sender, KeyEventArgs e)
        {
            var selectedItem = _deviceList.SelectedItems.Count > 0 ? _deviceList.SelectedItems[0] : null;
            var deviceIp = selectedItem?.Tag as string;

            // Skip if nothing or the placeholder item is selected
            if ((selectedItem == null || deviceIp == "placeholder") && e.KeyCode != Keys.F5) return;

            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // Connects only when the Tag is a non-empty string. ConnectToDevice also
                    // returns at once if a connection is already in progress.
                    e.Handled = true;
                    if (!string.IsNullOrEmpty(deviceIp)) await ConnectToDevice(deviceIp);
                    break;
                case Keys.F2:
                    e.Handled = true;
                    await RenameSelectedDevice();
                    break;
                case Keys.Delete:
                    // Hides rather than deletes, as the menu's Hide does: once confirmed, the
                    // address goes into HiddenDevices, and its saved name stays in DeviceNames.
                    e.Handled = true;
                    await HideDevice(deviceIp);
                    break;
                case Keys.F5:
                    // Rebuilds the list from saved config, which also brings back a row whose name
                    // was changed elsewhere.
                    e.Handled = true;
                    await LoadSavedDevices();
                    break;
                case Keys.Space:
                    // One favourite at a time, as the star click and the menu; the row icons
                    // change immediately.
                    ToggleDeviceFavorite(selectedItem);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Renames the name of the selected device.
        /// </summary>
        private async Task RenameSelectedDevice()
        {
            if (_deviceList.SelectedItems.Count == 0) return;
            var selectedItem = _deviceList.SelectedItems[0];
            var deviceIp = selectedItem.Tag as string;

            // Skip if this is the placeholder item
            if (string.IsNullOrEmpty(deviceIp) || deviceIp == "placeholder") return;

            // Column 1 holds the display name, which is the dialog's starting text.
            var currentName = selectedItem.SubItems[1].Text;

            // Create rename dialog
            using var inputDialog = new Form
            {
                Text = "Rename Device",
                Size = new Size(350, 150),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // The dialog is built in code with fixed pixel positions and sizes.
            var label = new Label { Text = "Enter new name:", Location = new Point(10, 15), Size = new Size(300, 20) };
            var textBox = new TextBox { Text = currentName, Location = new Point(10, 40), Size = new Size(310, 25) };
            // Setting DialogResult on a button makes a click close the modal dialog with that
            // result.
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(170, 75), Size = new Size(75, 25) };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(250, 75), Size = new Size(75, 25) };

            inputDialog.Controls.AddRange(new Control[] { label, textBox, okButton, cancelButton });
            // AcceptButton and CancelButton let Enter and Escape act as OK and Cancel.
            inputDialog.AcceptButton = okButton;
            inputDialog.CancelButton = cancelButton;

            // The theme is applied before the dialog is shown so it matches the main form.
            ThemeManager.ApplyThemeToForm(inputDialog);
            // Selecting all the text means typing replaces the old name outright.
            textBox.SelectAll();
            textBox.Focus();

            // A cancelled or blank entry leaves the name unchanged. ShowDialog(this) makes the
            // dialog modal over this form, and the using declaration disposes it when the method
            // exits.
            if (inputDialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                var newName = textBox.Text.Trim();
                // Config is updated and saved before the row text changes, so if saving throws,
                // the row keeps its old name.
                ConfigManager.Config.DeviceNames[deviceIp] = newName;
                await ConfigManager.SaveAsync();
                selectedItem.SubItems[1].Text = newName;
                LoggingService.Info("DEVICE", $"Renamed device {deviceIp} to '{newName}'");
            }
        }

        /// <summary>
        /// Hides the selected device from the device list.
        /// </summary>
        private void RemoveSelectedDevice()
        {
            if (_deviceList.SelectedItems.Count == 0) return;

            var selectedItem = _deviceList.SelectedItems[0];
            var deviceIp = selectedItem.Tag as string;

            // Skip if this is the placeholder item
            if (string.IsNullOrEmpty(deviceIp) || deviceIp == "placeholder") return;

            // Add to hidden devices list
            if (!ConfigManager.Config.HiddenDevices.Contains(deviceIp))
            {
                // The Contains check keeps HiddenDevices free of repeated addresses.
                ConfigManager.Config.HiddenDevices.Add(deviceIp);
                // The save is started but not awaited; discarding the task means its result and
                // failures are not observed here.
                _ = ConfigManager.SaveAsync();
            }

            // Remove from current display
            _deviceList.Items.Remove(selectedItem);
            // The row is removed even if the address was already hidden.
            LoggingService.Info("DEVICE", $"Hidden device {deviceIp} from list");
        }

        /// <summary>
        /// Toggles the favorite status for the selected device.
        /// </summary>
        private void ToggleFavoriteForSelectedDevice()
        {
            if (_deviceList.SelectedItems.Count == 0) return;
            var selectedItem = _deviceList.SelectedItems[0];
            var deviceIp = selectedItem.Tag as string;

            // *** ENHANCED PLACEHOLDER/[NO DEVICES] ITEM CHECK ***
            if (string.IsNullOrEmpty(deviceIp) || deviceIp == "placeholder")
            {
                return;
            }

            // Membership in FavoriteDevices decides the direction of the toggle, so repeated
            // presses alternate add and remove.
            if (ConfigManager.Config.FavoriteDevices.Contains(deviceIp))
            {
                ConfigManager.Config.FavoriteDevices.Remove(deviceIp);
                // Image index 0 is the plain icon and 1 the favourite icon, so the row updates
                // without a reload.
                selectedItem.ImageIndex = 0;
                LoggingService.Info("DEVICE", $"Removed {deviceIp} from favorites");
            }
            else
            {
                ConfigManager.Config.FavoriteDevices.Add(deviceIp);
                selectedItem.ImageIndex = 1;
                LoggingService.Info("DEVICE", $"Added {deviceIp} to favorites");
            }

            // The save is fire-and-forget here as well, so the key handler returns without waiting
            // for disk writes.
            _ = ConfigManager.SaveAsync();
        }

        /// <summary>
        /// Handles double-click events on devices to initiate connection.
        /// </summary>
        private async Task OnDeviceDoubleClickAsync()
        {
            // Ignored while a connection is in progress, so repeated double-clicks cannot start a
            // second attempt.
            if (_deviceList.SelectedItems.Count == 0 || _isConnecting) return;

            var selectedItem = _deviceList.SelectedItems[0];
            var deviceIp = selectedItem.Tag as string;

            // Skip if this is the placeholder item
            if (deviceIp == "placeholder") return;

            if (!string.IsNullOrEmpty(deviceIp)) await ConnectToDevice(deviceIp);
        }

        /// <summary>
        /// Connects to the specified Devialet device at the given IP address using the requested namespace.
        /// </summary>
        private async Task ConnectToDevice(string ip, DevialetNamespace? ns = null)
        {
            // Guards against re-entry: a call while _isConnecting is set, or with an empty
            // address, returns silently with no status change.
            if (_isConnecting || string.IsNullOrEmpty(ip)) return;
            _isConnecting = true;
            try
            {
                SetStatus($"Connecting to {ip}...");
                // A null ns falls back to the configured preferred namespace.
                var selectedNamespace = ns ?? ConfigManager.Config.PreferredNamespace;
                LoggingService.Info("CONNECT", "Starting connection", new Dictionary<string, object>
                {
                    ["DeviceIP"] = ip,
                    ["Namespace"] = selectedNamespace.ToString()
                });

                // Creates a new controller for each attempt and stores it in the shared _ctrl that
                // the rest of the form uses.
                _ctrl = new DevialetController(ip, selectedNamespace);
                // The reset is made on the new controller before InitializeAsync, which is its
                // first request.
                _ctrl.ResetCircuitBreaker();

                try
                {
                    // InvalidOperationException from initialization is treated as an unreachable
                    // unit: a checklist dialog is shown, the controller is disposed, and the early
                    // return still runs the finally that clears _isConnecting. Other exception
                    // types go to the outer catch.
                    await _ctrl.InitializeAsync();
                }
                catch (InvalidOperationException ex)
                {
                    SetStatus($"Cannot connect to device at {ip}");
                    MessageBox.Show($"Failed to connect to device at {ip}.\n\nPlease check:\n• Device is powered on\n• Device is on the same network\n• IP address is correct\n• Device supports IP control\n\nError: {ex.Message}", "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _ctrl?.Dispose();
                    _ctrl = null;
                    return;
                }

                // _currentIp is set only after initialization succeeds. UpdateDeviceListStatuses
                // uses it to show this unit as Connected.
                _currentIp = ip;
                // Invoke blocks until the UI switch has run, so the panels are swapped before
                // sources and state start loading.
                Invoke(new Action(() =>
                {
                    // *** SEAMLESS UI PANEL SWITCHING ***
                    // Hide device selection UI elements
                    _deviceList.Visible = false;
                    // The list and the about panel are hidden together, so only the playback view
                    // remains.
                    _aboutPanel.Visible = false;

                    // Show playback UI and appropriate connected state controls
                    _playbackPanel.Visible = true;
                    _backIcon.Visible = true;
                    _pausePollingIcon.Visible = true;
                    // The window title is refreshed once _currentIp is set.
                    UpdateWindowTitle();

                    // Hide device discovery controls (not relevant when connected)
                    _configIcon.Visible = false;

                    // *** STOP DEVICE STATUS TIMER WHILE CONNECTED ***
                    // No need to refresh device list statuses while actively connected
                    _deviceStatusTimer?.Stop();

                    // *** ENABLE ALL CONTROLLER BUTTONS IMMEDIATELY ***
                    // Enable all playback controls right away since we have an active connection
                    EnableControlButtons(true);

                    // *** CONFIGURE SOURCES PANEL AND ICONS ***
                    // Hide sources panel by default but keep sources manager icon visible
                    _sourcesPanel.Visible = false;
                    // The sources panel starts closed, but its icon stays available to open it.
                    _sourcesManagerIcon.Visible = true;

                    // Update toolbar visibility now that sources panel is closed
                    UpdateToolbarVisibility();
                }));

                // *** ASYNC BACKGROUND LOADING ***
                LoggingService.Info("CONNECT", "Loading initial device state after UI switch", new Dictionary<string, object>
                {
                    ["DeviceIP"] = ip,
                    ["Namespace"] = selectedNamespace.ToString()
                });

                // Reset connection flag since initialization is complete
                _isConnecting = false;

                // Load sources metadata only (fast, needed for sources panel)
                await LoadSourcesOnlyAsync();

                // Load device state (volume, mute, source, etc.) then start polling
                await LoadStateAsync();
                // Polling starts only after sources and state have loaded, so the first poll
                // follows a complete initial load.
                _pollTimer.Start();

                // Shows the saved name, or the IP itself when no name is stored.
                SetStatus($"Connected to {ConfigManager.Config.DeviceNames.GetValueOrDefault(ip, ip)}");

                // Log final state for debugging
                LoggingService.Info("CONNECT", "Device connection completed successfully", new Dictionary<string, object>
                {
                    ["DeviceIP"] = ip,
                    ["Namespace"] = selectedNamespace.ToString(),
                    ["SourcesPanelVisible"] = _sourcesPanel.Visible,
                    ["SourcesManagerVisible"] = _sourcesManagerIcon.Visible
                });
            }
            catch (Exception ex)
            {
                // Any other failure, including during source or state loading, drops the
                // controller and clears _currentIp so no row is forced to Connected. The window
                // goes back to the device list and its status timer, also from a playback view
                // already shown.
                _ctrl?.Dispose();
                _ctrl = null;
                _currentIp = null;
                ReturnToDiscovery();
                var errorMessage = $"Connection failed: {ex.Message}";
                SetStatus(errorMessage);
                // Logs the namespace as the caller passed it, or "Default" when none was passed.
                LoggingService.LogException(ex, "CONNECT", "Connection failed", new Dictionary<string, object>
                {
                    ["DeviceIP"] = ip,
                    ["Namespace"] = ns?.ToString() ?? "Default"
                });
                MessageBox.Show($"{errorMessage}\n\nTroubleshooting:\n• Check device is powered on\n• Verify network connectivity\n• Try different namespace (Systems/Groups)\n• Check device supports IP control", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clears the flag on every path, including the early return after
                // InvalidOperationException.
                _isConnecting = false;
            }
        }

        /// <summary>
        /// Displays a context menu when interacting with the device list.
        /// </summary>
        private void OnDeviceListMouseUp(object? sender, MouseEventArgs e)
        {
            // Show context menu when right-clicking on empty space in device list only
            if (e.Button == MouseButtons.Right && _deviceList.HitTest(e.Location).Item == null)
            {
                // Only show empty space context menu if list is actually empty (no devices)
                // If devices exist, don't show context menu on empty space to prevent interference
                if (_deviceList.Items.Count == 0)
                {
                    // Right-clicks on empty space show the discover and add menu only when the
                    // list has no rows at all.
                    ShowEmptyListContextMenu(e.Location);
                }
            }
        }

        /// <summary>
        /// Displays a context menu when interacting with the device list.
        /// </summary>
        private void OnDeviceListMouseClick(object? sender, MouseEventArgs e)
        {
            // Handle context menu for devices and empty space
            if (e.Button == MouseButtons.Right)
            {
                // On a right-click over a row, the placeholder row gets the empty-list menu and
                // any other row gets its device menu. Right-clicks off any row are left to
                // OnDeviceListMouseUp.
                var hitTest = _deviceList.HitTest(e.Location);
                if (hitTest.Item != null)
                {
                    // Check if this is the placeholder item and show empty context menu instead
                    if (hitTest.Item.Tag as string == "placeholder")
                    {
                        ShowEmptyListContextMenu(e.Location);
                    }
                    else
                    {
                        ShowDeviceContextMenu(hitTest.Item, e.Location);
                    }
                }
            }
            // Handle left-click on device favorite icon only
            else if (e.Button == MouseButtons.Left)
            {
                // Left clicks on the placeholder row are ignored.
                var hitTest = _deviceList.HitTest(e.Location);
                if (hitTest.Item != null && hitTest.Item.Tag as string != "placeholder")
                {
                    // Check if click was on the device name/icon area (left 28px where icon is)
                    if (e.X <= AppConstants.UI.STAR_ICON_CLICK_AREA_WIDTH)
                    {
                        // X is measured from the list's left edge, so only clicks in its first 28
                        // pixels toggle the favourite; other left clicks do nothing here.
                        ToggleDeviceFavorite(hitTest.Item);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a context menu styled with the current theme colors.
        /// </summary>
        private ContextMenuStrip CreateContextMenu()
        {
            // Theme colours are read once when the menu is built, so a later theme change affects
            // only menus built after it.
            var menu = new ContextMenuStrip();
            // Apply theme with proper styling
            menu.BackColor = ThemeManager.CurrentColors.PanelColor;
            menu.ForeColor = ThemeManager.CurrentColors.ForegroundColor;

            return menu;
        }

        /// <summary>
        /// Shows a context menu for empty space in the device list.
        /// </summary>
        private void ShowEmptyListContextMenu(Point location)
        {
            var menu = CreateContextMenu();
            // Released once closed; BeginInvoke lets a clicked item's handler start first.
            menu.Closed += (_, __) => BeginInvoke(new Action(menu.Dispose));

            // Discover Devices
            var discoverItem = new ToolStripMenuItem("Discover Devices    [F5]", CreateMenuIcon("🔍", AppConstants.UI.ICON_SIZE_SMALL), async (_, __) =>
            {
                // The bracketed key names are label text only; these items set no ShortcutKeys.
                await DiscoverDevices();
            });
            menu.Items.Add(discoverItem);

            // Add Device Manually
            var addManualItem = new ToolStripMenuItem("Add Device Manually    [Ctrl+A]", CreateMenuIcon("➕", AppConstants.UI.ICON_SIZE_SMALL), async (_, __) =>
            {
                await AddManualDevice();
            });
            menu.Items.Add(addManualItem);

            // Passing "-" to Add creates a separator.
            menu.Items.Add("-"); // Add separator

            // Manage Hidden Devices (always visible in placeholder context menu)
            var hiddenDevicesItem = new ToolStripMenuItem("Manage Hidden Devices    [Ctrl+M]", CreateMenuIcon("🧿", AppConstants.UI.ICON_SIZE_SMALL), (_, __) =>
            {
                ShowDeviceManagementForm(false);
            });
            menu.Items.Add(hiddenDevicesItem);

            // Re-enable Confirmations (only when suppressed)
            if (ConfigManager.Config.SuppressHideDeviceConfirmation)
            {
                menu.Items.Add("Enable Hide Confirmations", null, async (_, __) =>
                {
                    // This item is offered only while hide confirmations are suppressed. Clearing
                    // the flag and saving brings the confirmations back.
                    ConfigManager.Config.SuppressHideDeviceConfirmation = false;
                    await ConfigManager.SaveAsync();
                    SetStatus("Hide device confirmations re-enabled");
                });
            }

            menu.Items.Add("-"); // Add separator

            // Refresh
            var refreshItem = new ToolStripMenuItem("Refresh    [F5]", null, async (_, __) =>
            {
                // Reloads from saved config, unlike Discover Devices, which calls DiscoverDevices.
                await LoadSavedDevices();
            });
            menu.Items.Add(refreshItem);

            // Shown at the click point, in the list's own coordinates.
            menu.Show(_deviceList, location);
        }
    }
}
