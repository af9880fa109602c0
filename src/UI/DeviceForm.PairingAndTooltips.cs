/*
 * Holds the DeviceForm behaviour for Bluetooth pairing, the API explorer, screenshots, tray
 * minimizing and tooltip text. The pairing flow reads device info, asks for confirmation, starts
 * advertising and reports the outcome, sending each dialog or status change through Invoke when
 * called off the UI thread. OnFormShown starts a one-shot timer that clears _startupDelayActive,
 * and WndProc reads that flag to swallow minimize commands until the timer fires. WndProc offers
 * each message to the global hotkey manager before checking minimize. The tooltip builders append
 * global hotkeys from the config mappings, all formatted by FormatHotkeyForDisplay.
 */
using Microsoft.Win32;
using ixteVia.UI.Controls;
using System;
using System.Drawing.Text;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.Models;

namespace ixteVia.UI;

public partial class DeviceForm : Form
{
    /// <summary>
    /// Runs the whole pairing flow, so the await continuations may resume off the UI thread. That
    /// is why every dialog and status update checks InvokeRequired. An exception anywhere outside
    /// the device-info lookup ends in the outer catch and an error dialog.
    /// </summary>
    private async Task OnBluetoothPairing()
    {
        // With no controller it returns without any dialog or log entry.
        if (_ctrl == null) return;
        
        try
        {
            // Get device name from API
            string deviceName = "Unknown Device";
            string deviceModel = "";
            // A failed info lookup does not stop pairing; it only changes the name shown. If the
            // call returns null without throwing, the name stays "Unknown Device".
            try
            {
                var deviceInfo = await _ctrl.GetDeviceInfoAsync();
                if (deviceInfo != null)
                {
                    // A null model becomes an empty string, and an empty model leaves out the
                    // Model line in both dialogs.
                    deviceName = deviceInfo.DeviceName ?? "Unknown Device";
                    deviceModel = deviceInfo.Model ?? "";
                }
            }
            catch
            {
                // Only the name falls back to one built from _currentIp; deviceModel stays empty,
                // so no model line is shown.
                deviceName = $"Phantom ({_currentIp})";
            }
            
            // Ask for confirmation
            string confirmMessage = $"Do you want to enable Bluetooth pairing mode?\n\n" +
                $"Device: {deviceName}\n";
            
            // For example, a model of "Phantom II" adds "Model: Phantom II" under the device line;
            // an empty model adds nothing.
            if (!string.IsNullOrEmpty(deviceModel))
            {
                confirmMessage += $"Model: {deviceModel}\n";
            }
            
            confirmMessage += "\nThe device will be discoverable for 1 minute once activated.";
            
            DialogResult result;
            // The same dialog is built in both branches, and only the thread it runs on differs.
            if (InvokeRequired)
            {
                // Invoke returns object, so the boxed DialogResult is cast back. Button2 as the
                // default means pressing Enter answers No.
                result = (DialogResult)Invoke(new Func<DialogResult>(() =>
                    MessageBox.Show(this, confirmMessage, 
                        "Enable Bluetooth Pairing?",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
                        MessageBoxDefaultButton.Button2)));
            }
            else
            {
                result = MessageBox.Show(this, confirmMessage, 
                    "Enable Bluetooth Pairing?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
                    MessageBoxDefaultButton.Button2);
            }
            
            // Any answer other than Yes, including closing the box, cancels before a request
            // reaches the device.
            if (result != DialogResult.Yes)
            {
                LoggingService.Info("BLUETOOTH", "User cancelled Bluetooth pairing request");
                return; // User cancelled
            }
            
            LoggingService.Info("BLUETOOTH", $"User confirmed Bluetooth pairing mode");

            // Start advertising
            bool success = await _ctrl.StartBluetoothAdvertisingAsync();
            
            // A false return and a thrown exception take separate paths: false shows a warning,
            // while an exception shows the error dialog with its message.
            if (success)
            {
                // Update status bar
                if (_statusBar != null)
                {
                    // Wrapping the update in an Action lets one piece of code run either directly
                    // or through Invoke.
                    var updateStatusBar = new Action(() =>
                    {
                        _statusBar.StatusText = "Bluetooth pairing mode activated for 1 minute";
                    });
                    
                    if (InvokeRequired)
                        Invoke(updateStatusBar);
                    else
                        updateStatusBar();
                }

                // Show notification
                string message = $"Bluetooth pairing mode has been activated.\n\n" +
                    $"Look for: \"{deviceName}\"\n";
                
                if (!string.IsNullOrEmpty(deviceModel))
                {
                    message += $"Device Type: {deviceModel}\n";
                }
                
                message += $"\nThe device will be discoverable for 1 minute.\n" +
                    $"On your Bluetooth device, search for available devices and select the name shown above.";
                
                // The title repeats deviceName, so the fallback name built from the IP appears
                // here too when the lookup failed.
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        MessageBox.Show(this,
                            message,
                            $"Bluetooth Pairing Mode - {deviceName}",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }));
                }
                else
                {
                    MessageBox.Show(this,
                        message,
                        $"Bluetooth Pairing Mode - {deviceName}",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            else
            {
                // Logged as a warning rather than an error because the device answered but
                // reported no success.
                LoggingService.Warning("BLUETOOTH", "Failed to start Bluetooth advertising");
                
                // Show error message
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        MessageBox.Show(this,
                            "Failed to activate Bluetooth pairing mode.\n\n" +
                            "Please ensure the device supports Bluetooth and try again.",
                            "Bluetooth Pairing Failed",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }));
                }
                else
                {
                    MessageBox.Show(this,
                        "Failed to activate Bluetooth pairing mode.\n\n" +
                        "Please ensure the device supports Bluetooth and try again.",
                        "Bluetooth Pairing Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures from StartBluetoothAdvertisingAsync or from showing the dialogs;
            // lookup failures were already absorbed by the inner catch.
            LoggingService.Error("BLUETOOTH", "Exception during Bluetooth pairing", ex);
            
            // Show error message
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    MessageBox.Show(this,
                        $"Error activating Bluetooth pairing:\n{ex.Message}",
                        "Bluetooth Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }));
            }
            else
            {
                MessageBox.Show(this,
                    $"Error activating Bluetooth pairing:\n{ex.Message}",
                    "Bluetooth Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
    }

    /// <summary>
    /// Opens the explorer modally for the current device, or tells the user no device is connected.
    /// </summary>
    private void OnApiExplorerClicked(object sender, EventArgs e)
    {
        // Both a controller and an IP are required, because the explorer is built from the IP, the
        // controller's Namespace and a client tied to that IP.
        if (_ctrl == null || string.IsNullOrEmpty(_currentIp))
        {
            MessageBox.Show("No device connected", "API Explorer",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The client comes from HttpClientService keyed by the IP.
            var httpClient = HttpClientService.GetClient(_currentIp);
            var ns = _ctrl.Namespace;
            
            // ShowDialog blocks until the explorer closes, and the using declaration then disposes
            // the form when the try block ends.
            using var apiExplorer = new ApiExplorerForm(_currentIp, ns, httpClient);
                apiExplorer.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // The message box is shown before the error is logged, so the log entry is written
            // only after the user dismisses it.
            MessageBox.Show($"Failed to open API Explorer: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            LoggingService.Error("API_EXPLORER", "Failed to open API Explorer", ex);
        }
    }

    /// <summary>
    /// Builds a prefix from the operation key, then tests the exception in a fixed order where the
    /// first match wins. For example, an HttpRequestException whose message contains "404" gives
    /// "Volume adjustment failed: Check network connection", because the network test runs first.
    /// An unlisted key such as "mute" gives "mute failed. Please try again."
    /// </summary>
    private string GetUserFriendlyError(Exception ex, string operation)
    {
        // Unknown keys fall through to the default arm, which uses the raw operation text.
        var operationName = operation switch
        {
            "volume" => "Volume adjustment failed",
            "playback" => "Playback control failed",
            "discovery" => "Device discovery failed",
            "connection test" => "Connection test failed",
            "source switch" => "Failed to switch source",
            "seek" => "Failed to seek to position",
            _ => $"{operation} failed"
        };

        // Check for network errors
        if (ex is HttpRequestException || ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
        {
            // Matches on the exception type or on the word "network" anywhere in the message,
            // ignoring case.
            return $"{operationName}: Check network connection";
        }

        // Check for timeout errors
        if (ex is TimeoutException || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            // Reached only when the network check did not match.
            return $"{operationName}: Device not responding";
        }

        // Check for 404 or not found errors
        if (ex.Message.Contains("404") || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            // "404" is matched as a plain substring of the message, while "not found" ignores
            // case.
            return $"{operationName}: Feature not supported by device";
        }

        // Check for permission/access errors
        if (ex.Message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("forbidden", StringComparison.OrdinalIgnoreCase))
        {
            return $"{operationName}: Access denied";
        }

        // Default message
        return $"{operationName}. Please try again.";
    }

    /// <summary>
    /// A false return and a thrown exception both end with the same status text; only the exception
    /// is logged.
    /// </summary>
    private void CaptureScreenshot()
    {
        try
        {
            if (ScreenshotService.CaptureScreenshot(this))
            {
                SetStatus("Screenshot saved to Pictures folder");
                
                // Show toast notification
                if (ConfigManager.Config.EnableToastNotifications)
                {
                    // Shown only when toast notifications are enabled; the status text is set
                    // either way.
                    var toast = new ToastForm("📸 Screenshot saved to Pictures folder", 3000, ToastForm.AttractMode.Bounce);
                    toast.Show();
                }
            }
            else
            {
                SetStatus("Failed to capture screenshot");
            }
        }
        catch (Exception ex)
        {
            LoggingService.Error("SCREENSHOT", "Failed to capture screenshot", ex);
            SetStatus("Failed to capture screenshot");
        }
    }
    
    /// <summary>
    /// Changes ShowInTaskbar only while the window is not in the tray, so the tray state keeps its
    /// own taskbar setting.
    /// </summary>
    public void UpdateTaskbarIconVisibility()
    {
        // Update taskbar visibility based on current state and config
        if (!_minimizedToTray)
        {
            // If not minimized, show/hide in taskbar based on config
            ShowInTaskbar = !ConfigManager.Config.AlwaysMinimizeToTray;
        }
    }
    
    protected override void SetVisibleCore(bool value)
    {
        base.SetVisibleCore(value);
        // Don't hide taskbar button here - let minimize/restore logic handle it
    }

    /// <summary>
    /// Messages the hotkey manager claims never reach the minimize check or base.WndProc.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Check if global hotkey manager handles this message
        if (_globalHotkeyManager != null && _globalHotkeyManager.ProcessHotkeyMessage(m))
        {
            return; // Message was handled by global hotkey manager
        }
        // DWM thumbnail and live-preview requests are answered by the taskbar thumbnail manager
        if (_taskbarThumbnailManager?.ProcessWindowMessage(ref m) == true) return;
        
        // Handle the minimize system command
        const int WM_SYSCOMMAND = 0x0112;
        // Matches only when WParam equals SC_MINIMIZE exactly; other system commands pass through
        // to base.
        if (m.Msg == WM_SYSCOMMAND && m.WParam.ToInt32() == 0xF020) // SC_MINIMIZE
        {
            // Check if startup protection is active
            if (_startupDelayActive)
            {
                // Block minimize during startup delay - likely accidental system command
                LoggingService.Debug("UI", "Minimize blocked via system command - startup delay still active");
                // Returning without base.WndProc drops the command, so the window stays as it is.
                return; // Ignore the minimize command
            }
            
            // When this setting is off, the command falls through to base.WndProc and the window
            // minimizes normally.
            if (ConfigManager.Config.AlwaysMinimizeToTray)
            {
                // Prevent normal minimize, use tray behavior instead
                MinimizeToTray();
                return; // Don't call base.WndProc(), prevent normal minimize
            }
        }
        
        base.WndProc(ref m);
    }

    /// <summary>
    /// Both mappings must exist to add the hotkey line; with only one present, just the volume is
    /// shown. For example, a value of 42 with VolumeUp "CTRL PAGEUP" and VolumeDown "CTRL PAGEDOWN"
    /// gives "Volume: 42%\n↑ Ctrl+PgUp | ↓ Ctrl+PgDn".
    /// </summary>
    private void UpdateVolumeTooltip()
    {
        // Without a slider the volume reads as 0.
        var volume = _volumeSlider?.Value ?? 0;
        var tooltip = $"Volume: {volume}%";
        
        // Add hotkey info if available using new custom hotkey system
        if (ConfigManager.Config.EnableGlobalHotkeys && 
            ConfigManager.Config.CustomHotkeyMappings != null)
        {
            if (ConfigManager.Config.CustomHotkeyMappings.TryGetValue("VolumeUp", out var volUpHotkey) && 
                ConfigManager.Config.CustomHotkeyMappings.TryGetValue("VolumeDown", out var volDownHotkey))
            {
                tooltip += $"\n↑ {FormatHotkeyForDisplay(volUpHotkey)} | ↓ {FormatHotkeyForDisplay(volDownHotkey)}";
            }
        }
        
        _toolTip?.SetToolTip(_volumeSlider, tooltip);
    }

    /// <summary>
    /// The label names what a click would do, so a muted state shows "Unmute", with the global
    /// hotkey in parentheses when one is mapped.
    /// </summary>
    private void UpdateMuteTooltip(bool isMuted = false)
    {
        var action = isMuted ? "Unmute" : "Mute";
        var tooltip = action;
        
        // Add hotkey info if available using new custom hotkey system
        if (ConfigManager.Config.EnableGlobalHotkeys && 
            ConfigManager.Config.CustomHotkeyMappings != null &&
            ConfigManager.Config.CustomHotkeyMappings.TryGetValue("Mute", out var muteHotkey))
        {
            tooltip += $" ({FormatHotkeyForDisplay(muteHotkey)})";
        }
        
        _toolTip?.SetToolTip(_muteBtn, tooltip);
    }

    /// <summary>
    /// Unlike the other tooltips, this one never includes a hotkey.
    /// </summary>
    private void UpdateNightModeTooltip(bool isEnabled = false)
    {
        var action = isEnabled ? "Disable Night Mode" : "Enable Night Mode";
        _toolTip?.SetToolTip(_nightModeBtn, action);
    }

    /// <summary>
    /// The in-window key stays in the base text, and the global hotkey is appended only when
    /// hotkeys are enabled and "PlayPause" is mapped.
    /// </summary>
    private void UpdatePlayPauseTooltip()
    {
        var tooltip = "Play/Pause (Space)";
        
        // Add hotkey info if available using new custom hotkey system
        if (ConfigManager.Config.EnableGlobalHotkeys && 
            ConfigManager.Config.CustomHotkeyMappings != null &&
            ConfigManager.Config.CustomHotkeyMappings.TryGetValue("PlayPause", out var playPauseHotkey))
        {
            tooltip += $" | Global: {FormatHotkeyForDisplay(playPauseHotkey)}";
        }
        
        _toolTip?.SetToolTip(_playPauseBtn, tooltip);
    }

    private void UpdatePreviousTrackTooltip()
    {
        var tooltip = "Previous track (←)";
        
        // Add hotkey info if available using new custom hotkey system
        if (ConfigManager.Config.EnableGlobalHotkeys && 
            ConfigManager.Config.CustomHotkeyMappings != null &&
            ConfigManager.Config.CustomHotkeyMappings.TryGetValue("PreviousTrack", out var prevHotkey))
        {
            tooltip += $" | Global: {FormatHotkeyForDisplay(prevHotkey)}";
        }
        
        _toolTip?.SetToolTip(_prevBtn, tooltip);
    }

    private void UpdateNextTrackTooltip()
    {
        var tooltip = "Next track (→)";
        
        // Add hotkey info if available using new custom hotkey system
        if (ConfigManager.Config.EnableGlobalHotkeys && 
            ConfigManager.Config.CustomHotkeyMappings != null &&
            ConfigManager.Config.CustomHotkeyMappings.TryGetValue("NextTrack", out var nextHotkey))
        {
            tooltip += $" | Global: {FormatHotkeyForDisplay(nextHotkey)}";
        }
        
        _toolTip?.SetToolTip(_nextBtn, tooltip);
    }

    /// <summary>
    /// The replacements are case-sensitive substring swaps applied in order. The space-to-plus swap
    /// runs last, so the word SPACE is renamed first and separators are joined afterwards. For
    /// example, "CTRL SHIFT RIGHT" becomes "Ctrl+Shift+→". A null input returns an empty string.
    /// </summary>
    private string FormatHotkeyForDisplay(string? hotkeyString)
    {
        return hotkeyString?.Replace("CTRL", "Ctrl")
                            .Replace("SHIFT", "Shift")
                            .Replace("ALT", "Alt")
                            .Replace("WIN", "Win")
                            .Replace("PAGEUP", "PgUp")
                            .Replace("PAGEDOWN", "PgDn")
                            .Replace("SPACE", "Space")
                            .Replace("LEFT", "←")
                            .Replace("RIGHT", "→")
                            .Replace(" ", "+") ?? "";
    }

    /// <summary>
    /// Because the handler is async void, exceptions from the awaited calls are not returned to any
    /// caller.
    /// </summary>
    private async void OnFormShown(object sender, EventArgs e)
    {
        // Set a startup protection timer to prevent immediate minimize
        System.Windows.Forms.Timer startupTimer = new System.Windows.Forms.Timer();
        // The value is in milliseconds. Until the first tick, WndProc ignores minimize commands.
        startupTimer.Interval = 3000; // 3 seconds to ensure everything is loaded
        // The timer stops and disposes itself on its first tick, so the flag is cleared exactly
        // once.
        startupTimer.Tick += (s, args) =>
        {
            _startupDelayActive = false;
            startupTimer.Stop();
            startupTimer.Dispose();
            LoggingService.Debug("UI", "Startup delay period ended - minimize now allowed");
        };
        startupTimer.Start();
        
        // Initialize global hotkeys after form is shown and ready
        LoggingService.Debug("HOTKEYS", "Form shown, initializing global hotkeys");
        // Hotkeys are registered before the 500 ms wait, so they are active while the device list
        // is still loading.
        InitializeGlobalHotkeys();
        
        // Wait a bit for the UI to fully initialize before starting discovery
        await Task.Delay(500);
        
        // Check for auto-connect command line argument
        if (!string.IsNullOrEmpty(CommandLineArgs.ConnectToIp))
        {
            // A command-line IP takes priority over tray-on-startup, and this branch does not load
            // the saved device list here.
            await AutoConnectToDevice(CommandLineArgs.ConnectToIp);
        }
        else if (ConfigManager.Config.MinimizeToTrayOnStartup)
        {
            // Only minimize via config setting (not accidental system command), so the startup
            // delay that guards against those does not apply here.
            _startupDelayActive = false;
            MinimizeToTray();
            // Still load device list in background for tray menu
            await LoadSavedDevices();
        }
        else
        {
            await LoadSavedDevices();
        }
        
        // Ensure the device list has focus after everything is loaded
        if (_deviceList.Visible)
        {
            // Focus is set only once the chosen branch has finished, so it follows any
            // auto-connect or list load.
            _deviceList.Focus();
        }
    }

    /// <summary>
    /// Posts the clear to the UI thread without waiting. The caller gets the IAsyncResult to wait
    /// on if it needs the list empty first.
    /// </summary>
    private IAsyncResult BeginClearDeviceList()
    {
        return BeginInvoke(new Action(() => 
        { 
            _deviceList.Items.Clear(); 
        }));
    }

    /// <summary>
    /// Applies spacing first, then column widths, then the minimum discovery height, always in that
    /// order.
    /// </summary>
    private void ApplyDeviceListLayout()
    {
        ApplyDeviceListSpacing();
        ResizeDeviceListColumns();
        EnsureMinimumDiscoveryHeight();
    }
}
