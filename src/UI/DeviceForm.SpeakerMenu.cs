/*
 * Provides the speaker-list actions and main-menu handlers of the remote's main form. A
 * right-click on a list row opens a menu whose items each capture the row's IP and call one
 * action. Settings actions (favourite, rename, hide, remove) change the shared
 * ConfigManager.Config, save it and reload the list. Power and source actions open their own
 * short-lived DevialetController for that IP, while night mode and refresh use the form's
 * connected `_ctrl`. The settings icon's menu points to the same helpers and to the tray and log
 * features.
 */
using ixteVia.Models;
using ixteVia.Services;
using System.Diagnostics;

namespace ixteVia.UI;

using System.Net.NetworkInformation;
using Control=System.Windows.Forms.Control;
using System;

public partial class DeviceForm : Form
{
    #region Device Management

    /// <summary>
    /// Builds a new menu on each right-click. Every handler captures this row's IP from its Tag, so
    /// a row with no IP string gets no menu at all. The bracketed key hints in the item texts are
    /// only part of the label and register no shortcut.
    /// </summary>
    private void ShowDeviceContextMenu(ListViewItem item, Point location)
    {
        var ip = item.Tag as string;
        if (string.IsNullOrEmpty(ip)) return;

        var contextMenu = CreateContextMenu();

        // Open Web App
        var openWebItem = new ToolStripMenuItem("🌐 Open Web App", null, (_, _) =>
        {
            // UseShellExecute hands the URL to the default browser. Any launch failure is shown in
            // a message box instead of being thrown.
            try { Process.Start(new ProcessStartInfo { FileName = $"http://{ip}", UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show($"Failed to open web browser: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        });
        contextMenu.Items.Add(openWebItem);

        contextMenu.Items.Add("-");

        // Connect to device
        var connectItem = new ToolStripMenuItem("Connect to Device [Enter]", CreateMenuIcon("🔗", AppConstants.UI.ICON_SIZE_SMALL), async (_, _) =>
            await ConnectToDevice(ip, ConfigManager.Config.PreferredNamespace));
        contextMenu.Items.Add(connectItem);

        // Manage Sources
        var manageSourcesItem = new ToolStripMenuItem("Source Manager [Ctrl+S]", CreateMenuIcon("🎛", AppConstants.UI.ICON_SIZE_SMALL), async (_, _) => await ManageDeviceSources(ip));
        contextMenu.Items.Add(manageSourcesItem);

        contextMenu.Items.Add("-");

        // Toggle favorite
        var favoriteItem = new ToolStripMenuItem("Toggle Favorite [Ctrl+F]", CreateMenuIcon("⭐", AppConstants.UI.ICON_SIZE_SMALL), (_, _) => ToggleDeviceFavorite(item));
        contextMenu.Items.Add(favoriteItem);

        // Rename device
        var renameItem = new ToolStripMenuItem("Rename Device    [F2]", CreateMenuIcon("✏️", AppConstants.UI.ICON_SIZE_SMALL), (_, _) => RenameDevice(ip));
        contextMenu.Items.Add(renameItem);
        var hideItem = new ToolStripMenuItem("Hide Device", CreateMenuIcon("🚫", AppConstants.UI.ICON_SIZE_SMALL), async (_, _) => await HideDevice(ip));
        contextMenu.Items.Add(hideItem);

        contextMenu.Items.Add("-");

        // Shutdown device
        var shutdownItem = new ToolStripMenuItem("Shutdown Device", null, async (_, _) => await ShutdownDevice(ip));
        shutdownItem.Image = CreateMenuIcon("⏻", AppConstants.UI.ICON_SIZE_SMALL);
        contextMenu.Items.Add(shutdownItem);

        // Restart device
        var restartItem = new ToolStripMenuItem("Restart Device", null, async (_, _) => await RestartDevice(ip));
        restartItem.Image = CreateMenuIcon("🔄", AppConstants.UI.ICON_SIZE_SMALL);
        contextMenu.Items.Add(restartItem);

        contextMenu.Items.Add("-");

        // Add manual device
        var addDeviceItem = new ToolStripMenuItem("Add Device    [Ctrl+A]", CreateMenuIcon("➕", AppConstants.UI.ICON_SIZE_SMALL), async (_, _) => await AddManualDevice());
        contextMenu.Items.Add(addDeviceItem);

        // Remove device (permanent deletion from saved devices)
        var removeItem = new ToolStripMenuItem("Remove Device", CreateMenuIcon("🗑️", AppConstants.UI.ICON_SIZE_SMALL), async (_, _) => await RemoveDevice(ip));
        contextMenu.Items.Add(removeItem);

        contextMenu.Items.Add("-");

        // Device management
        var deviceManagerItem = new ToolStripMenuItem("Device Manager    [Ctrl+M]", CreateMenuIcon("🧿", AppConstants.UI.ICON_SIZE_SMALL), (_, _) => ShowDeviceManagementForm());
        contextMenu.Items.Add(deviceManagerItem);

        // Network diagnostics
        var networkDiagItem = new ToolStripMenuItem("Network Diagnostics    [Ctrl+D]", CreateMenuIcon("📊", AppConstants.UI.ICON_SIZE_SMALL), (_, _) => ShowNetworkDiagnosticsForm(ip));
        contextMenu.Items.Add(networkDiagItem);

        // The location is relative to the device list control, not the screen.
        contextMenu.Show(_deviceList, location);
    }

    /// <summary>
    /// The dialog gets the form's current controller along with the IP it was opened for, and is
    /// disposed once it closes.
    /// </summary>
    private void ShowNetworkDiagnosticsForm(string ip)
    {
        using var networkDiagForm = new NetworkDiagnosticsForm(ip, _ctrl);
        networkDiagForm.ShowDialog(this);
    }

    /// <summary>
    /// startInPivotMode opens the manager already showing its pivot view. The settings icon's
    /// Device Information item uses this.
    /// </summary>
    private void ShowDeviceManagementForm(bool startInPivotMode = false)
    {
        // Only the saved device IPs are passed, as a copy taken before the dialog opens.
        var savedDevices = ConfigManager.Config.DeviceNames.Keys.ToList();
        using var deviceMgmtForm = new DeviceManagementForm(savedDevices);

        if (startInPivotMode)
        {
            // The switch is done in the Load handler so it runs after the dialog has been built
            // and loaded.
            deviceMgmtForm.Load += (s, e) => deviceMgmtForm.SwitchToPivotView();
        }

        deviceMgmtForm.ShowDialog(this);
        // The list is reloaded from the stored config after the dialog closes, without awaiting,
        // so it reflects whatever the config holds at that point.
        _ = LoadSavedDevices();
    }

    /// <summary>
    /// Uses its own controller for the chosen IP, separate from `_ctrl`, and disposes it when done.
    /// The order is: connectivity test, then InitializeAsync, then GetAllSourcesAsync. A failed
    /// test or an empty source list ends the method with a message, and any exception is shown both
    /// in the status bar and in a box.
    /// </summary>
    private async Task ManageDeviceSources(string ip)
    {
        SetStatus($"Connecting to {ip} to get sources...");
        try
        {
            using var ctrl = new DevialetController(ip);
            if (!await ctrl.TestConnectivityAsync())
            {
                MessageBox.Show($"Cannot connect to device at {ip}. Please check the device is online.", "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            await ctrl.InitializeAsync();
            var sources = await ctrl.GetAllSourcesAsync();
            if (sources.Count == 0)
            {
                MessageBox.Show("No sources found on this device.", "No Sources", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var sourceMgmtForm = new SourcesManagementForm(sources, ip);
            var result = sourceMgmtForm.ShowDialog(this);
            // OK from the sources dialog means the user applied changes. Any other result is
            // reported as cancelled.
            SetStatus(result == DialogResult.OK ? "Source visibility settings updated" : "Source management cancelled");
        }
        catch (Exception ex)
        {
            SetStatus($"Source management error: {ex.Message}");
            MessageBox.Show($"Could not manage sources for device at {ip}: {ex.Message}", "Source Management Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Keeps at most one favourite. Example: favourites {A}; toggling B clears the set, blanks A's
    /// star, adds B and fills B's star. Toggling B again removes it and leaves no favourite.
    /// </summary>
    private void ToggleDeviceFavorite(ListViewItem item)
    {
        var ip = item.Tag as string;
        if (string.IsNullOrEmpty(ip)) return;

        if (ConfigManager.Config.FavoriteDevices.Contains(ip))
        {
            ConfigManager.Config.FavoriteDevices.Remove(ip);
            item.ImageKey = "empty";
            SetStatus("Removed from favorites");
        }
        else
        {
            // Takes a copy before Clear so the old favourites' rows can still be found and their
            // icons reset.
            var oldFavorite = ConfigManager.Config.FavoriteDevices.ToList();
            ConfigManager.Config.FavoriteDevices.Clear();
            foreach (ListViewItem device in _deviceList.Items)
            {
                var deviceIp = device.Tag as string;
                if (deviceIp != null && oldFavorite.Contains(deviceIp)) device.ImageKey = "empty";
            }
            ConfigManager.Config.FavoriteDevices.Add(ip);
            item.ImageKey = "filled";
            SetStatus("Set as favorite device");
        }
        // The save is started without awaiting, so the method returns before the config is
        // written.
        _ = ConfigManager.SaveAsync();
    }

    private void RenameDevice(string ip)
    {
        // An IP with no saved name falls back to the IP itself, both here and in the other
        // actions.
        var currentName = ConfigManager.Config.DeviceNames.GetValueOrDefault(ip, ip);
        var input = InputBox.Show("Rename Device", "Enter new device name:", currentName);

        // An empty or whitespace answer, which includes a cancelled input box, and an unchanged
        // name are ignored. Only the stored name is trimmed.
        if (!string.IsNullOrWhiteSpace(input) && input != currentName)
        {
            ConfigManager.Config.DeviceNames[ip] = input.Trim();
            _ = ConfigManager.SaveAsync();
            _ = LoadSavedDevices();
            SetStatus($"Device renamed to '{input}'");
        }
    }

    /// <summary>
    /// Refuses when one or fewer saved devices are still visible. Otherwise it hides the device,
    /// either at once if confirmations are suppressed or after a Yes in a small dialog.
    /// </summary>
    private async Task HideDevice(string ip)
    {
        var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(ip, ip);
        var deviceNames = ConfigManager.Config.DeviceNames;
        var hiddenDevices = ConfigManager.Config.HiddenDevices.ToHashSet();

        // The visible count is the saved names whose key is not in HiddenDevices. Example: 3 saved
        // with 2 hidden gives 1, so the request is refused.
        if (deviceNames.Where(kvp => !hiddenDevices.Contains(kvp.Key)).ToList().Count <= 1)
        {
            // The extra sentence is added only when the device being hidden is the one currently
            // connected.
            var currentDeviceWarning = !string.IsNullOrEmpty(_currentIp) && _currentIp == ip
        ? "This is also the currently connected device, so hiding it would make it impossible to return to the now playing view."
            : "";
            MessageBox.Show($"Cannot hide '{deviceName}' because at least one device must remain visible in the device list.\n\n{currentDeviceWarning}\nTo hide this device, first make another device visible using the Device Manager (Ctrl+M).", "Cannot Hide Last Device", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // When suppressed, the device is hidden, saved and the list reloaded with no dialog.
        if (ConfigManager.Config.SuppressHideDeviceConfirmation)
        {
            ConfigManager.Config.HiddenDevices.Add(ip);
            await ConfigManager.SaveAsync();
            await LoadSavedDevices();
            SetStatus($"Device '{deviceName}' hidden");
            return;
        }

        using var form = new Form { Text = "Hide Device", Size = new Size(AppConstants.HideDeviceDialog.DIALOG_WIDTH, AppConstants.HideDeviceDialog.DIALOG_HEIGHT), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };

        var label = new Label { Text = $"Hide device '{deviceName}' from the device list?\n\nYou can restore it later via the context menu.", Location = new Point(AppConstants.HideDeviceDialog.MESSAGE_LABEL_X, AppConstants.HideDeviceDialog.MESSAGE_LABEL_Y), Size = new Size(AppConstants.HideDeviceDialog.MESSAGE_LABEL_WIDTH, AppConstants.HideDeviceDialog.MESSAGE_LABEL_HEIGHT), AutoSize = false };
        var dontShowAgainCheckbox = new CheckBox { Text = "Don't show this confirmation next time", Location = new Point(12, AppConstants.HideDeviceDialog.CHECKBOX_Y), Size = new Size(AppConstants.HideDeviceDialog.CHECKBOX_WIDTH, AppConstants.HideDeviceDialog.CHECKBOX_HEIGHT), Checked = false };
        var yesBtn = new Button { Text = "Yes", DialogResult = DialogResult.Yes, Location = new Point(220, AppConstants.HideDeviceDialog.BUTTON_Y), Size = new Size(AppConstants.HideDeviceDialog.BUTTON_WIDTH, AppConstants.HideDeviceDialog.BUTTON_HEIGHT) };
        var noBtn = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(305, AppConstants.HideDeviceDialog.BUTTON_Y), Size = new Size(AppConstants.HideDeviceDialog.BUTTON_WIDTH, AppConstants.HideDeviceDialog.BUTTON_HEIGHT) };

        form.Controls.AddRange(new Control[] { label, dontShowAgainCheckbox, yesBtn, noBtn });
        // Enter answers Yes and Esc answers No.
        form.AcceptButton = yesBtn;
        form.CancelButton = noBtn;
        ThemeManager.ApplyThemeToForm(form);

        if (form.ShowDialog(this) == DialogResult.Yes)
        {
            // The suppression flag is saved before the device is hidden, so it persists even if
            // the later steps fail.
            if (dontShowAgainCheckbox.Checked)
            {
                ConfigManager.Config.SuppressHideDeviceConfirmation = true;
                await ConfigManager.SaveAsync();
            }
            ConfigManager.Config.HiddenDevices.Add(ip);
            await ConfigManager.SaveAsync();
            await LoadSavedDevices();
            SetStatus($"Device '{deviceName}' hidden");
        }
    }

    /// <summary>
    /// Removes the IP from names, favourites and hidden devices together, so no stale favourite or
    /// hidden entry remains for a device that is no longer saved.
    /// </summary>
    private async Task RemoveDevice(string ip)
    {
        var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(ip, ip);
        if (MessageBox.Show($"Permanently remove device '{deviceName}' from saved devices?", "Remove Device", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            ConfigManager.Config.DeviceNames.Remove(ip);
            ConfigManager.Config.FavoriteDevices.Remove(ip);
            ConfigManager.Config.HiddenDevices.Remove(ip);
            await ConfigManager.SaveAsync();
            await LoadSavedDevices();
            SetStatus($"Device '{deviceName}' removed");
        }
    }

    /// <summary>
    /// Sends the command only after a Yes. Connection or command errors are caught and shown in a
    /// message box rather than propagated.
    /// </summary>
    private async Task ShutdownDevice(string ip)
    {
        var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(ip, ip);
        if (MessageBox.Show($"Are you sure you want to shutdown device '{deviceName}'?\n\nNote: The device can only be turned back on by pressing a physical button on the device.", "Shutdown Device", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            try
            {
                SetStatus($"Shutting down {deviceName}...");
                using var ctrl = new DevialetController(ip, ConfigManager.Config.PreferredNamespace);
                await ctrl.PowerOffAsync();
                SetStatus($"Shutdown command sent to {deviceName}");
                MessageBox.Show($"Device '{deviceName}' has been shut down.\n\nTo turn it back on, press a physical button on the device.", "Device Shutdown", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                SetStatus($"Failed to shutdown {deviceName}");
                MessageBox.Show($"Failed to shutdown device: {ex.Message}", "Shutdown Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Works like ShutdownDevice but calls RestartAsync, and the question uses the Question icon.
    /// </summary>
    private async Task RestartDevice(string ip)
    {
        var deviceName = ConfigManager.Config.DeviceNames.GetValueOrDefault(ip, ip);
        if (MessageBox.Show($"Are you sure you want to restart device '{deviceName}'?\n\nThe device will be temporarily unavailable during the restart.", "Restart Device", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            try
            {
                SetStatus($"Restarting {deviceName}...");
                using var ctrl = new DevialetController(ip, ConfigManager.Config.PreferredNamespace);
                await ctrl.RestartAsync();
                SetStatus($"Restart command sent to {deviceName}");
                MessageBox.Show($"Device '{deviceName}' is restarting.\n\nIt will be unavailable for a moment and should reconnect automatically.", "Device Restart", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                SetStatus("Failed to restart " + deviceName);
                MessageBox.Show($"Failed to restart device: {ex.Message}", "Restart Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Allows one log window at a time. The test is true only when a window exists and is not
    /// disposed, because a null `_logWindow` gives null, not false. Otherwise a new window is
    /// opened, modeless.
    /// </summary>
    private void OnLogIconClicked(object? sender, EventArgs e)
    {
        if (_logWindow?.IsDisposed == false)
        {
            _logWindow.Focus();
            return;
        }

        _logWindow = new LogForm();
        _logWindow.Show();
        SetStatus("Log window opened");
    }

    /// <summary>
    /// Does nothing without a connected controller. It reads the current state, sends the inverse,
    /// and after a delay re-enables the button and reloads the full state. The button stays
    /// disabled while the toggle is in progress.
    /// </summary>
    private async Task OnNightModeToggle()
    {
        if (_ctrl == null) return;

        try
        {
            SetStatus("Toggling night mode...");
            _nightModeBtn.Enabled = false;
            var currentState = await _ctrl.GetNightModeAsync();
            // A null state is taken to mean the device has no night mode. The button is left
            // disabled and greyed, with no path here that enables it again.
            if (currentState == null)
            {
                SetStatus("Night mode not supported by this device");
                _nightModeBtn.Enabled = false;
                _nightModeBtn.BackColor = Color.Gray;
                _nightModeBtn.ForeColor = Color.Gray;
                _toolTip.SetToolTip(_nightModeBtn, "Night mode not supported by this device");
                MessageBox.Show("Night mode is not supported by this device.\n\nThis feature may only be available on newer Devialet models or firmware versions.", "Feature Not Supported", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Example: current true gives newState false. The button is repainted as off before
            // the command is sent, and the LoadStateAsync calls after the delay or on error bring
            // the UI back in line with the device.
            var newState = !currentState.Value;
            UpdateNightModeButton(newState);
            await _ctrl.SetNightModeAsync(newState);
            SetStatus($"Night mode {(newState ? "enabled" : "disabled")}");

            await Task.Delay(VOLUME_RESET_DELAY_MS);
            _nightModeBtn.Enabled = true;
            await LoadStateAsync();
        }
        catch (NotSupportedException nsEx)
        {
            SetStatus("Night mode not supported by this device");
            _nightModeBtn.Enabled = false;
            _nightModeBtn.BackColor = Color.Gray;
            _nightModeBtn.ForeColor = Color.Gray;
            _toolTip.SetToolTip(_nightModeBtn, "Night mode not supported by this device");
            MessageBox.Show(nsEx.Message, "Feature Not Supported", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // On any other error the button is enabled again so the user can retry, and the state
            // is reloaded.
            _nightModeBtn.Enabled = true;
            SetStatus(GetUserFriendlyError(ex, "night mode"));
            MessageBox.Show($"Failed to toggle night mode: {ex.Message}", "Night Mode Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            await LoadStateAsync();
        }
    }

    /// <summary>
    /// Repaints the button and its tooltip for the given state. It can be called from any thread.
    /// </summary>
    private void UpdateNightModeButton(bool nightModeEnabled)
    {
        // Calls from another thread are re-run on the button's UI thread through Invoke. When the
        // form is already disposed, this step is skipped and the properties are set directly.
        if (!base.IsDisposed && this._nightModeBtn.InvokeRequired)
        {
            this._nightModeBtn.Invoke(() => UpdateNightModeButton(nightModeEnabled));
            return;
        }

        // Enabled uses a fixed dark blue with white text. Disabled uses the current theme's
        // colours.
        _nightModeBtn.BackColor = nightModeEnabled ? Color.FromArgb(64, 64, 128) : ThemeManager.CurrentColors.PanelColor;
        _nightModeBtn.ForeColor = nightModeEnabled ? Color.White : ThemeManager.CurrentColors.ForegroundColor;
        _toolTip.SetToolTip(_nightModeBtn, nightModeEnabled ? "Night mode enabled - Click to disable" : "Night mode disabled - Click to enable");
    }

    /// <summary>
    /// Builds the settings icon's menu fresh on each click, so checked states and the refresh
    /// tooltip reflect the state at the moment of the click. ShortcutKeyDisplayString only shows
    /// text and registers no key.
    /// </summary>
    private void OnSourcesManagerIconClick(object? sender, EventArgs e)
    {
        var contextMenu = new ContextMenuStrip();
        // Released once closed; BeginInvoke lets a clicked item's handler start first.
        contextMenu.Closed += (_, _) => BeginInvoke(new Action(contextMenu.Dispose));
        contextMenu.AutoSize = true;
        contextMenu.BackColor = ThemeManager.CurrentColors.PanelColor;
        contextMenu.ForeColor = ThemeManager.CurrentColors.ForegroundColor;

        // Sources management
        var sourcesItem = new ToolStripMenuItem("Manage Sources", CreateMenuIcon("🎛", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) => await OnManageSourcesClicked(null));
        sourcesItem.ShortcutKeyDisplayString = "Ctrl+S";
        contextMenu.Items.Add(sourcesItem);

        contextMenu.Items.Add(new ToolStripSeparator());

        // Device information
        var deviceInfoItem = new ToolStripMenuItem("Device Information", CreateMenuIcon("🧿", AppConstants.UI.ICON_SIZE_SMALL), (s, e) => ShowDeviceManagementForm(startInPivotMode: true));
        deviceInfoItem.ShortcutKeyDisplayString = "Ctrl+I";
        contextMenu.Items.Add(deviceInfoItem);

        contextMenu.Items.Add(new ToolStripSeparator());

        // API Explorer
        var apiExplorerItem = new ToolStripMenuItem("API Explorer", CreateMenuIcon("🧭", AppConstants.UI.ICON_SIZE_SMALL), (s, e) => OnApiExplorerClicked(null, EventArgs.Empty));
        apiExplorerItem.ShortcutKeyDisplayString = "Ctrl+Shift+E";
        contextMenu.Items.Add(apiExplorerItem);

        // Screenshot of this window, reported by a toast
        contextMenu.Items.Add(new ToolStripMenuItem("Screenshot", CreateMenuIcon("📸", AppConstants.UI.ICON_SIZE_SMALL), (s, e) => CaptureScreenshot()));

        // Network diagnostics
        var networkDiagItem = new ToolStripMenuItem("Network Diagnostics", CreateMenuIcon("📡", AppConstants.UI.ICON_SIZE_SMALL), (s, e) =>
        {
            // Uses the current IP here instead of a list row, and without one it only shows a
            // notice.
            if (!string.IsNullOrEmpty(_currentIp)) ShowNetworkDiagnosticsForm(_currentIp);
            else MessageBox.Show("No device is currently selected.", "Network Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        networkDiagItem.ShortcutKeyDisplayString = "Ctrl+D";
        contextMenu.Items.Add(networkDiagItem);

        contextMenu.Items.Add(new ToolStripSeparator());

        // Night mode toggle
        var nightModeItem = new ToolStripMenuItem("Night Mode", CreateMenuIcon("🌙", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) => await OnNightModeToggle());
        nightModeItem.ShortcutKeyDisplayString = "Ctrl+N";
        contextMenu.Items.Add(nightModeItem);

        var minimizeToTrayItem = new ToolStripMenuItem("Minimize to Tray", CreateMenuIcon("⬇", AppConstants.UI.ICON_SIZE_SMALL), (s, e) => MinimizeToTray());
        minimizeToTrayItem.ShortcutKeyDisplayString = "Ctrl+T";
        contextMenu.Items.Add(minimizeToTrayItem);

        // The check mark is read from the config when the menu is built. Each click flips it
        // through CheckOnClick and saves the new value.
        var alwaysMinimizeItem = new ToolStripMenuItem("Always Minimize to Tray") { CheckOnClick = true, Checked = ConfigManager.Config.AlwaysMinimizeToTray };
        alwaysMinimizeItem.CheckedChanged += async (s, e) =>
        {
            ConfigManager.Config.AlwaysMinimizeToTray = alwaysMinimizeItem.Checked;
            await ConfigManager.SaveAsync();
            // Taskbar visibility is changed only while the window is not already in the tray, so a
            // tray-minimised window stays hidden.
            if (!_minimizedToTray) ShowInTaskbar = !alwaysMinimizeItem.Checked;
        };
        contextMenu.Items.Add(alwaysMinimizeItem);
        contextMenu.Items.Add(new ToolStripSeparator());

        // Settings
        var settingsItem = new ToolStripMenuItem("Settings", CreateMenuIcon("🔧", AppConstants.UI.ICON_SIZE_SMALL), (s, e) =>
        {
            using var dlg = new SettingsForm();
            dlg.ShowDialog(this);
        });
        settingsItem.ShortcutKeyDisplayString = "F4";
        contextMenu.Items.Add(settingsItem);

        contextMenu.Items.Add(new ToolStripSeparator());

        // Refresh
        var refreshItem = new ToolStripMenuItem("Refresh All", CreateMenuIcon("🔄", AppConstants.UI.ICON_SIZE_SMALL), async (s, e) =>
        {
            if (_ctrl != null) { await LoadStateAsync(); SetStatus("Refreshed"); }
            else if (!string.IsNullOrEmpty(_currentIp)) await ConnectToDevice(_currentIp);
        });
        refreshItem.ShortcutKeyDisplayString = "F5";
        // The tooltip describes the action that was valid when the menu was built.
        refreshItem.ToolTipText = _ctrl != null ? "Refresh device state" : "Reconnect to last device";
        contextMenu.Items.Add(refreshItem);

        // The menu is shown only when the click came from a Label, opened just below the label's
        // bottom-left corner in screen coordinates. From any other sender it is built but never
        // shown.
        if (sender is Label settingsIcon)
        {
            var point = settingsIcon.PointToScreen(new Point(0, settingsIcon.Height));
            contextMenu.Show(point);
        }
    }
    #endregion
}
