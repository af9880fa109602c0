/*
 * Owns the notification-area icon, its context menu and the minimized-to-tray state of one form.
 * The form supplies callbacks for the device IP, mute, saving window bounds and a forced restore.
 * Menu items and icon clicks mostly raise RestoreRequested or MinimizeToTrayRequested instead of
 * acting directly, while MinimizeToTray and RestoreFromTray do the actual hiding, showing and
 * placement. Initialize must run after construction; until then the tray icon is null and most
 * members log an error or do nothing. On restore, placement depends on the MinimizeToTrayOnStartup
 * setting: above the tray near the cursor, or at the saved or cursor-centred position.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// System tray icon and context menu manager
    /// </summary>
    public class SystemTrayManager : IDisposable
    {
        private readonly Form _parentForm;
        private readonly DevialetController? _controller;
        /// <summary>
        /// Read for the tooltip. An empty string is treated as not connected.
        /// </summary>
        private readonly Func<string> _getCurrentIp;
        /// <summary>
        /// Returns a task, so the Mute menu handler can await it.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task> _onMuteToggle;
        private readonly Action<string> _setStatus;
        private readonly Action _saveWindowBounds;
        /// <summary>
        /// Used when the tray icon is missing, when a click handler throws, and for clicks while
        /// the window is not in the tray.
        /// </summary>
        private readonly Action _forceWindowRestore;

        // Tray UI Components
        private NotifyIcon? _trayIcon;
        private ContextMenuStrip? _trayMenu;

        // Tray State
        private bool _minimizedToTray = false;
        /// <summary>
        /// Limits the balloon tip to once per manager instance.
        /// </summary>
        private bool _hasShownTrayNotification = false;
        /// <summary>
        /// True from the start of RestoreFromTray until about 100 ms after it finishes, and exposed
        /// through IsRestoringFromTray.
        /// </summary>
        private bool _isRestoringFromTray = false;
        
        /// <summary>
        /// Event fired when restore from tray is requested
        /// </summary>
        public event EventHandler? RestoreRequested;
        
        /// <summary>
        /// Event fired when minimize to tray is requested
        /// </summary>
        public event EventHandler? MinimizeToTrayRequested;

        /// <summary>
        /// Initialize the system tray manager
        /// </summary>
        /// <param name="parentForm">The form this manager is attached to</param>
        /// <param name="controller">Devialet controller instance</param>
        /// <param name="getCurrentIp">Function to get current device IP</param>
        /// <param name="onMuteToggle">Function to toggle mute</param>
        /// <param name="setStatus">Function to set status message</param>
        /// <param name="saveWindowBounds">Function to save window bounds</param>
        /// <param name="forceWindowRestore">Function to force window restore to visible state</param>
        public SystemTrayManager(
            Form parentForm,
            DevialetController? controller,
            Func<string> getCurrentIp,
            Func<System.Threading.Tasks.Task> onMuteToggle,
            Action<string> setStatus,
            Action saveWindowBounds,
            Action forceWindowRestore)
        {
            // The form and every callback are required. The controller may be null, in which case
            // the volume items do nothing and the tooltip never shows a connection.
            _parentForm = parentForm ?? throw new ArgumentNullException(nameof(parentForm));
            _controller = controller;
            _getCurrentIp = getCurrentIp ?? throw new ArgumentNullException(nameof(getCurrentIp));
            _onMuteToggle = onMuteToggle ?? throw new ArgumentNullException(nameof(onMuteToggle));
            _setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
            _saveWindowBounds = saveWindowBounds ?? throw new ArgumentNullException(nameof(saveWindowBounds));
            _forceWindowRestore = forceWindowRestore ?? throw new ArgumentNullException(nameof(forceWindowRestore));
        }

        /// <summary>
        /// Initialize the system tray icon and context menu
        /// </summary>
        public void Initialize()
        {
            // Create the system tray icon
            _trayIcon = new NotifyIcon
            {
                Text = "ixteVia - Devialet Controller",
                Visible = false // Start hidden
            };

            // Set the icon - use custom or application icon
            var customIcon = ConfigManager.Config.CustomTrayIcon;
            // A custom icon name is resolved first under the app's Resources folder, then as an
            // absolute path, else relative to the app folder. For example, "tray.ico" becomes the
            // Resources copy if it exists, otherwise "tray.ico" beside the executable. A missing
            // file or any extension other than .ico falls back to the default icon.
            if (!string.IsNullOrEmpty(customIcon))
            {
                try
                {
                    // Try to load as ICO file from resources folder first
                    var resourcesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", customIcon);
                    var fullIconPath = File.Exists(resourcesPath) ? resourcesPath :
                                      (Path.IsPathRooted(customIcon) ? customIcon : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, customIcon));
                    
                    if (File.Exists(fullIconPath) && fullIconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    {
                        _trayIcon.Icon = new Icon(fullIconPath);
                        LoggingService.Info("HOTKEYS", $"Custom tray icon loaded: {customIcon}");
                    }
                    else
                    {
                        // Fallback to default
                        SetDefaultTrayIcon();
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable .ico makes the Icon constructor throw; the error is logged and
                    // the default icon is used instead.
                    LoggingService.Warning("TRAY", $"Failed to load custom tray icon: {customIcon}", ex);
                    SetDefaultTrayIcon();
                }
            }
            else
            {
                SetDefaultTrayIcon();
            }

            // Create context menu
            _trayMenu = new ContextMenuStrip();
            _trayMenu.Font = new Font("Segoe UI", 9);

            // Restore option
            var restoreItem = new ToolStripMenuItem("Restore", null, (s, e) => RequestRestoreFromTray());
            restoreItem.Font = new Font(restoreItem.Font, System.Drawing.FontStyle.Bold);
            _trayMenu.Items.Add(restoreItem);
            
            _trayMenu.Items.Add(new ToolStripSeparator());

            // Mute option
            var muteItem = new ToolStripMenuItem("Mute", null, async (s, e) => await _onMuteToggle());
            // Named items can be looked up later through the menu's Items collection by name.
            muteItem.Name = "muteItem";
            _trayMenu.Items.Add(muteItem);

            // Volume controls
            var volumeUpItem = new ToolStripMenuItem("Volume Up", null, async (s, e) => await AdjustVolumeFromTray(5));
            // Each menu step changes the volume by 5 points, and AdjustVolumeFromTray clamps the
            // result to 0–100.
            volumeUpItem.Name = "volumeUpItem";
            _trayMenu.Items.Add(volumeUpItem);

            var volumeDownItem = new ToolStripMenuItem("Volume Down", null, async (s, e) => await AdjustVolumeFromTray(-5));
            volumeDownItem.Name = "volumeDownItem";
            _trayMenu.Items.Add(volumeDownItem);
            
            _trayMenu.Items.Add(new ToolStripSeparator());

            // Exit option
            var exitItem = new ToolStripMenuItem("Exit", null, (s, e) => 
            {
                // Clearing the flag before closing means HandleFormClosing no longer cancels the
                // close, so Exit really ends the form instead of going back to the tray.
                _minimizedToTray = false;
                _parentForm.Close();
            });
            _trayMenu.Items.Add(exitItem);

            // Assign context menu to tray icon
            _trayIcon.ContextMenuStrip = _trayMenu;

            // Tray icon double-click to restore
            _trayIcon.DoubleClick += (s, e) =>
            {
                try
                {
                    // From the tray, a double-click goes through the restore event. A window that
                    // is merely minimized or hidden is forced visible directly.
                    if (_minimizedToTray)
                    {
                        RequestRestoreFromTray();
                    }
                    else
                    {
                        _forceWindowRestore(); // Use the force restore function for double-click too
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.Error("TRAY", "Failed to restore from tray on double-click", ex);
                    // If the restore path throws, the forced restore still makes the window
                    // visible.
                    _forceWindowRestore(); // Fallback
                }
            };

            // Tray icon single-click to restore/minimize
            _trayIcon.MouseClick += (s, e) =>
            {
                // Only the left button toggles the window; the right button is left to the
                // attached context menu.
                if (e.Button == MouseButtons.Left)
                {
                    try
                    {
                        // Left-click cycles through three cases: in the tray it asks for a
                        // restore; hidden or minimized but not in the tray it forces a restore;
                        // visible and normal it asks to minimize to the tray.
                        if (_minimizedToTray)
                        {
                            RequestRestoreFromTray();
                        }
                        else if (!_parentForm.Visible || _parentForm.WindowState == FormWindowState.Minimized)
                        {
                            _forceWindowRestore(); // Force restore for minimized/hidden state
                        }
                        else
                        {
                            RequestMinimizeToTray();
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Error("TRAY", "Failed to toggle tray on single-click", ex);
                        _forceWindowRestore(); // Fallback
                    }
                }
            };

            // Update tooltip when tray icon is moused over
            _trayIcon.MouseMove += new MouseEventHandler(UpdateTrayTooltip);
        }
        
        /// <summary>
        /// Set the default tray icon from form or application
        /// </summary>
        private void SetDefaultTrayIcon()
        {
            // Only Initialize calls this, after _trayIcon is created, which is what the
            // null-forgiving operators rely on. The form's icon is preferred and the system
            // application icon is the last resort.
            if (_parentForm.Icon != null)
            {
                // Try to get a 32x32 version from the form icon for highest quality
                _trayIcon!.Icon = ExtractBestIconForSystemTray(_parentForm.Icon);
            }
            else
            {
                // Fall back to system application icon
                _trayIcon!.Icon = System.Drawing.SystemIcons.Application;
            }
        }
        
        /// <summary>
        /// Extract the best icon size for system tray (32x32 preferred for crisp display)
        /// </summary>
        private Icon ExtractBestIconForSystemTray(Icon originalIcon)
        {
            try
            {
                // Try to extract 32x32 specifically for high DPI displays, fall back to 16x16
                Icon? bestIcon = null;
                // targetSize only feeds the log line below.
                var targetSize = 32; // Start with 32x32 for high DPI
                
                // Try different sizes in order of preference
                foreach (var size in new[] { new System.Drawing.Size(32, 32), new System.Drawing.Size(48, 48), new System.Drawing.Size(64, 64), new System.Drawing.Size(16, 16) })
                {
                    // Sizes are tried in the order 32, 48, 64, 16, and the first one the icon
                    // actually contains at exactly that size is chosen.
                    try
                    {
                        using MemoryStream ms = new MemoryStream();
                        // The original is serialized so each pass can ask the Icon(Stream, Size)
                        // constructor for the image closest to that size from the same set of
                        // frames.
                        originalIcon.Save(ms);
                        ms.Position = 0;
                        using Icon tempIcon = new Icon(ms, size);
                        
                        // A closest match of a different size is rejected. For example, an icon
                        // holding only 16 and 48 px images gives 16 for the 32 request, which is
                        // skipped, and then 48 is accepted.
                        if (tempIcon.Width == size.Width && tempIcon.Height == size.Height)
                        {
                            // A copy is kept because tempIcon is disposed by its using declaration
                            // when this iteration ends.
                            bestIcon = new Icon(tempIcon, size);
                            targetSize = size.Width;
                            break;
                        }
                    }
                    catch
                    {
                        continue; // Try next size
                    }
                }
                
                LoggingService.Debug("ICON", $"Using {targetSize}x{targetSize} icon for system tray");
                // If no size matched exactly, the original icon is used unchanged.
                return bestIcon ?? originalIcon;
            }
            catch (Exception ex)
            {
                LoggingService.Warning("ICON", "Failed to extract best icon for system tray", ex);
                return originalIcon; // Fallback to original
            }
        }

        /// <summary>
        /// Update tray icon
        /// </summary>
        /// <param name="icon">New icon</param>
        public void UpdateIcon(Icon icon)
        {
            // Does nothing before Initialize, and the new icon goes through the same size
            // selection as the default.
            if (_trayIcon != null)
            {
                _trayIcon.Icon = ExtractBestIconForSystemTray(icon);
            }
        }

        /// <summary>
        /// Update tray icon from file path
        /// </summary>
        /// <param name="iconPath">Path to icon file</param>
        public void UpdateIcon(string iconPath)
        {
            // A missing file or a tray icon that does not exist yet makes this call a silent
            // no-op.
            if (_trayIcon != null && File.Exists(iconPath))
            {
                if (iconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    var loadedIcon = new Icon(iconPath);
                    _trayIcon.Icon = ExtractBestIconForSystemTray(loadedIcon);
                    // The loaded icon is released when a copy of one of its sizes is shown instead.
                    if (_trayIcon.Icon != loadedIcon) loadedIcon.Dispose();
                }
                else
                {
                    // Convert other formats to icon
                    using var bitmap = new Bitmap(iconPath);
                    _trayIcon.Icon = Icon.FromHandle(bitmap.GetHicon());
                }
            }
        }

        /// <summary>
        /// Minimize application to system tray
        /// </summary>
        public void MinimizeToTray()
        {
            LoggingService.Info("TRAY", $"MinimizeToTray called. Current position: {_parentForm.Location}, Size: {_parentForm.Size}, _minimizedToTray: {_minimizedToTray}");
            
            // A second call while already in the tray returns at once, so the balloon and state
            // changes happen only once per minimize.
            if (_minimizedToTray)
            {
                LoggingService.Debug("TRAY", "Already minimized to tray, skipping");
                return;
            }
            
            // Without Initialize there would be no icon to restore from, so the window is left as
            // it is rather than hidden.
            if (_trayIcon == null)
            {
                LoggingService.Error("TRAY", "Cannot minimize to tray - tray icon not initialized");
                return;
            }

            LoggingService.Info("TRAY", $"Minimizing to tray. MinimizeToTray: {ConfigManager.Config.MinimizeToTrayOnStartup}");

            // The flag is set before the window state changes, so if HandleWindowStateChanged runs
            // as a result of the minimize, it sees the flag and does not call back in. The tray
            // icon is shown before the window is hidden, so the icon is already visible when the
            // window disappears.
            _minimizedToTray = true;
            _trayIcon.Visible = true;
            _parentForm.ShowInTaskbar = false;
            _parentForm.WindowState = FormWindowState.Minimized;
            _parentForm.Hide();

            // Show balloon tip on first minimize only if enabled
            if (!_hasShownTrayNotification && !ConfigManager.Config.SuppressTrayNotification && ConfigManager.Config.EnableBalloonNotifications)
            {
                // The tip is requested for 2000 ms. The shown-flag is set only when the tip is
                // actually shown, so a later minimize can still show it if the settings change.
                _trayIcon.ShowBalloonTip(2000, "ixteVia", 
                    "Application minimized to system tray. Click tray icon to restore.", 
                    ToolTipIcon.Info);
                _hasShownTrayNotification = true;
            }
            
            LoggingService.Info("TRAY", $"Application minimized to system tray. Tray icon visible: {_trayIcon.Visible}, ShowInTaskbar: {_parentForm.ShowInTaskbar}");
        }

        /// <summary>
        /// Restore application from system tray
        /// </summary>
        public void RestoreFromTray()
        {
            LoggingService.Info("TRAY", $"RestoreFromTray called. MinimizeToTray={ConfigManager.Config.MinimizeToTrayOnStartup}");
            
            // Without a tray icon the manager cannot manage visibility, so the window is forced
            // visible through the callback instead.
            if (_trayIcon == null)
            {
                LoggingService.Error("TRAY", "Cannot restore from tray - tray icon not initialized");
                _forceWindowRestore(); // Fallback to force restore
                return;
            }

            // Set flag while we reposition
            _isRestoringFromTray = true;
            
            // The tray flag is cleared first so clicks and HandleFormClosing treat the window as
            // normal from here on. Show comes before setting Normal because the window was hidden
            // while minimized.
            _minimizedToTray = false;
            _parentForm.Show();
            _parentForm.WindowState = FormWindowState.Normal;
            _parentForm.ShowInTaskbar = true;
            
            // Placement always uses the primary screen's working area, which excludes the taskbar,
            // whichever monitor the cursor is on.
            var screenBounds = Screen.PrimaryScreen!.WorkingArea;
            var mousePosition = Control.MousePosition;
            
            // Tray mode centres the form horizontally on the cursor and puts its bottom edge on
            // the bottom of the working area. For example, with a 0–1920 by 0–1040 area, a 400x300
            // form and the cursor at X 1900: x starts at 1700, is clamped to 1920−400 = 1520, and
            // y is 1040−300 = 740.
            if (ConfigManager.Config.MinimizeToTrayOnStartup)
            {
                // Position window above cursor, within screen bounds
                var formWidth = _parentForm.Width;
                var formHeight = _parentForm.Height;
                
                // Position horizontally centered on cursor, but within screen bounds
                var x = mousePosition.X - (formWidth / 2);
                if (x < screenBounds.Left)
                {
                    x = screenBounds.Left;
                }
                // This clamp runs after the left clamp, so a form wider than the working area ends
                // up with x left of the screen edge.
                if (x + formWidth > screenBounds.Right)
                {
                    x = screenBounds.Right - formWidth;
                }
                
                // Position vertically so the bottom edge sits at the bottom of the working area
                var y = screenBounds.Bottom - formHeight;
                
                _parentForm.Location = new Point(x, y);
                
                LoggingService.Info("TRAY", $"System tray mode - positioned over tray at {_parentForm.Location}");
            }
            else
            {
                // Floating mode - restore to saved position or position near cursor
                var savedBounds = ConfigManager.Config.MainWindow;
                // Floating mode prefers the saved location. Only a positive saved width and height
                // are checked; the saved size itself is not applied, and the form keeps its
                // current size.
                if (savedBounds != null)
                {
                    // Check if saved size is valid
                    if (savedBounds.Width > 0 && savedBounds.Height > 0)
                    {
                        // The saved top-left is accepted only if it lies inside the working area
                        // and at least 100 px from the right edge and 50 px from the bottom, so
                        // part of the window stays reachable. A saved Left of 1850 on a screen
                        // whose right edge is 1920 is rejected.
                        var savedLocation = new Point(savedBounds.Left, savedBounds.Top);
                        
                        // Ensure the saved position is still on screen
                        if (savedLocation.X >= screenBounds.Left && savedLocation.Y >= screenBounds.Top &&
                            savedLocation.X < screenBounds.Right - 100 && savedLocation.Y < screenBounds.Bottom - 50)
                        {
                            _parentForm.Location = savedLocation;
                            LoggingService.Info("TRAY", $"Floating mode - restored to saved position {savedLocation}");
                        }
                        else
                        {
                            // Saved position is off-screen, position near cursor with bounds checking
                            var x = Math.Max(screenBounds.Left, Math.Min(mousePosition.X - _parentForm.Width / 2, screenBounds.Right - _parentForm.Width));
                            var y = Math.Max(screenBounds.Top, Math.Min(mousePosition.Y - _parentForm.Height / 2, screenBounds.Bottom - _parentForm.Height));
                            
                            // The cursor-centring formula puts the form's centre on the cursor,
                            // uses Min to keep the far edge on screen and Max to keep the near
                            // edge on screen, and Max wins if the form is larger than the area.
                            // With the cursor at (100, 50), a 400x300 form and a 0–1920 by 0–1040
                            // area: x = max(0, min(−100, 1520)) = 0 and y = max(0, min(−100, 740))
                            // = 0.
                            _parentForm.Location = new Point(x, y);
                            LoggingService.Info("TRAY", $"Floating mode - positioned near cursor at {_parentForm.Location}");
                        }
                    }
                    else
                    {
                        // Invalid bounds, position near cursor with bounds checking
                        var x = Math.Max(screenBounds.Left, Math.Min(mousePosition.X - _parentForm.Width / 2, screenBounds.Right - _parentForm.Width));
                        var y = Math.Max(screenBounds.Top, Math.Min(mousePosition.Y - _parentForm.Height / 2, screenBounds.Bottom - _parentForm.Height));
                        
                        // Same cursor-centred placement as above, used when the saved width or
                        // height is not positive.
                        _parentForm.Location = new Point(x, y);
                        LoggingService.Info("TRAY", $"Floating mode - positioned near cursor at {_parentForm.Location}");
                    }
                }
                else
                {
                    // No saved position, position near cursor with bounds checking
                    var x = Math.Max(screenBounds.Left, Math.Min(mousePosition.X - _parentForm.Width / 2, screenBounds.Right - _parentForm.Width));
                    var y = Math.Max(screenBounds.Top, Math.Min(mousePosition.Y - _parentForm.Height / 2, screenBounds.Bottom - _parentForm.Height));
                    
                    // Same cursor-centred placement, used when no window bounds were ever saved.
                    _parentForm.Location = new Point(x, y);
                    LoggingService.Info("TRAY", $"Floating mode - positioned near cursor at {_parentForm.Location}");
                }
            }
            
            // Raises and focuses the window, which was hidden until Show above.
            _parentForm.BringToFront();
            _parentForm.Activate();

            // Hide tray icon if not in tray mode
            if (!ConfigManager.Config.MinimizeToTrayOnStartup)
            {
                // In floating mode the icon only exists while the window is in the tray. In tray
                // mode it stays visible permanently.
                _trayIcon.Visible = false;
            }

            // Saving after placement persists the position just chosen.
            _saveWindowBounds();
            LoggingService.Info("TRAY", $"Application restored from system tray. Position: {_parentForm.Location}");
            
            // Clear the restoring flag after a brief delay
            var clearFlagTimer = new System.Windows.Forms.Timer();
            // A one-shot UI timer keeps the restoring flag set while the messages from the
            // repositioning above are processed, then clears it and disposes itself on its first
            // tick.
            clearFlagTimer.Interval = 100; // 100ms delay
            clearFlagTimer.Tick += (s, e) =>
            {
                _isRestoringFromTray = false;
                clearFlagTimer.Stop();
                clearFlagTimer.Dispose();
            };
            clearFlagTimer.Start();
        }

        /// <summary>
        /// Update tray tooltip with connection status
        /// </summary>
        /// <param name="sender">Event sender (not used)</param>
        /// <param name="e">Event arguments (not used)</param>
        public void UpdateTrayTooltip(object? sender, EventArgs e)
        {
            if (_trayIcon == null) return;
            
            string tooltip = "ixteVia";
            
            // The connection line appears only with a controller and a non-empty IP. The IP
            // callback is invoked twice: once to test it and once to format it.
            if (_controller != null && !string.IsNullOrEmpty(_getCurrentIp()))
            {
                // The newline puts the address on a second line. The NotifyIcon.Text setter throws
                // for text over its length limit, which is why the result is truncated below.
                tooltip += $"\nConnected to {_getCurrentIp()}";
            }
                
            // Limit tooltip to 127 characters
            _trayIcon.Text = tooltip.Length > 127 ? tooltip.Substring(0, 127) : tooltip;
        }

        /// <summary>
        /// Adjust volume from tray context menu
        /// </summary>
        /// <param name="delta">Volume change (positive or negative)</param>
        private async System.Threading.Tasks.Task AdjustVolumeFromTray(int delta)
        {
            // Without a controller the volume items do nothing.
            if (_controller == null)
                return;
                
            try
            {
                var currentVolume = await _controller.GetVolumeAsync();
                // The result is kept within 0–100: 98 + 5 gives 100 and 3 − 5 gives 0. It reads
                // then writes, so the device is queried on every step.
                var newVolume = Math.Max(0, Math.Min(100, currentVolume + delta));
                await _controller.SetVolumeAsync(newVolume);
                
                // Update tooltip after volume change
                UpdateTrayTooltip(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Device or network errors are logged only, so a failed step leaves the menu
                // usable.
                LoggingService.Warning("TRAY_VOLUME", "Failed to adjust volume from tray", ex);
            }
        }

        /// <summary>
        /// Request restore from tray (to be handled by parent form)
        /// </summary>
        private void RequestRestoreFromTray()
        {
            // With no subscriber nothing happens, since the manager never restores the window on
            // its own here.
            RestoreRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Request minimize to tray (to be handled by parent form)
        /// </summary>
        private void RequestMinimizeToTray()
        {
            // As with restore, hiding is left to whoever handles this event.
            MinimizeToTrayRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Check if application is currently minimized to tray
        /// </summary>
        public bool IsMinimizedToTray => _minimizedToTray;
        
        /// <summary>
        /// Get whether the manager is currently restoring from tray
        /// </summary>
        public bool IsRestoringFromTray => _isRestoringFromTray;

        /// <summary>
        /// Set tray icon visibility
        /// </summary>
        /// <param name="visible">Whether tray icon should be visible</param>
        public void SetTrayIconVisible(bool visible)
        {
            // Does nothing before Initialize.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = visible;
            }
        }

        /// <summary>
        /// Handle form closing event when in tray mode
        /// </summary>
        /// <param name="e">Form closing event arguments</param>
        /// <returns>True if close should be cancelled and minimize to tray instead</returns>
        public bool HandleFormClosing(FormClosingEventArgs e)
        {
            // If minimized to tray and app is trying to close, minimize to tray instead
            if (_minimizedToTray && e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close while in the tray is turned into a minimize. Shutdown,
                // task-manager and application-exit closes pass through untouched. The return
                // value tells the caller the close was cancelled.
                e.Cancel = true;
                RequestMinimizeToTray();
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Handle window state changed event
        /// </summary>
        public void HandleWindowStateChanged()
        {
            // If user manually minimized window and "Always minimize to tray" is enabled, minimize to tray
            if (_parentForm.WindowState == FormWindowState.Minimized && ConfigManager.Config.AlwaysMinimizeToTray && !_minimizedToTray && _parentForm.Visible)
            {
                // All four conditions are needed: a minimize, the always-to-tray option, not
                // already in the tray, and a visible form. The not-in-tray check keeps
                // MinimizeToTray's own minimize from recursing.
                LoggingService.Debug("WINDOW", "User minimized window with AlwaysMinimizeToTray enabled, calling MinimizeToTray");
                MinimizeToTray();
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            if (_trayIcon != null)
            {
                // The icon is hidden before disposal so it leaves the notification area at once,
                // and the menu is disposed as well.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            _trayMenu?.Dispose();
        }
    }
}
