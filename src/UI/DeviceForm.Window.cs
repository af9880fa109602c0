/*
 * Manages the main window's layout and behaviour around the speaker controls. It saves window
 * bounds and the sources-panel collapse flag through ConfigManager, and sets up the timers that
 * poll the device, reset the status text, refresh device statuses and debounce volume changes.
 * Collapsing or expanding the sources panel is a timed animation: ToggleSourcesPanel sets a target
 * height and suspends redraw, then each tick moves the panel 20 pixels, repositions it and refits
 * the form until it snaps to the target and redraw resumes. Theme changes are moved onto the UI
 * thread and recolour lists, buttons and icons, rebuilding the star and source image lists. Global
 * hotkeys are created, refreshed or torn down from config, and each one shows a short toast next
 * to its playback action.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ixteVia.Models;
using ixteVia.Services;

namespace ixteVia.UI
{
    public partial class DeviceForm : Form
    {
        // Save window bounds when user closes or moves
        private void SaveBounds()
        {
            // Bounds are saved only in the Normal state, so a minimised or maximised window never
            // overwrites the stored restore position. The collapse flag is skipped with them in
            // those states, but ToggleSourcesPanel saves it separately on every toggle.
            if (WindowState == FormWindowState.Normal)
            {
                ConfigManager.UpdateConfig(config =>
                {
                    config.MainWindow.Left = Location.X;
                    config.MainWindow.Top = Location.Y;
                    config.MainWindow.Width = Size.Width;
                    config.MainWindow.Height = Size.Height;
                    // Save collapse state
                    config.MainWindow.SourcesPanelCollapsed = _isSourcesPanelCollapsed;
                }, "Main window position and state saved");
            }
        }

        // Setup all timers for polling, status updates, etc.
        private void InitializeTimers()
        {
            // Create throttle timer
            _volumeThrottleTimer = new System.Threading.Timer(
                VolumeThrottleTimer_Callback,
                null,
                Timeout.Infinite,
                Timeout.Infinite
            );

            // Create volume reset timer
            _volumeResetTimer = new System.Threading.Timer(
                _ =>
                {
                    // Both System.Threading timers are created with infinite due time and period,
                    // so they stay idle until something arms them with Change. Their callbacks run
                    // on thread-pool threads, which is why the click counter is reset under
                    // _volumeClickLock rather than written directly.
                    lock (_volumeClickLock)
                    {
                        _volumeClickCount = 0;
                    }
                },
                null,
                Timeout.Infinite,
                Timeout.Infinite
            );

            // Initialize polling timer - only for actual device state polling
            _pollTimer.Interval = ConfigManager.Config.PollingIntervalSeconds * VOLUME_RESET_DELAY_MS;
            // The poll interval is the configured seconds multiplied by VOLUME_RESET_DELAY_MS.
            // This Windows Forms timer raises PollDeviceStateAsync on the UI thread, and it is
            // only wired up here, not started.
            _pollTimer.Tick += PollDeviceStateAsync;

            // Initialize status timer
            _statusTimer = new System.Windows.Forms.Timer { Interval = AppConstants.UI.STATUS_TIMER_INTERVAL_MS };
            // The status timer acts as a one-shot: its first tick stops it and puts back "Ready".
            // Each start therefore gives a message a single 2-second display before the text
            // reverts.
            _statusTimer.Tick += (_, __) =>
            {
                _statusTimer.Stop();
                _statusBar.StatusText = "Ready";
            };

            // Initialize device status refresh timer - check every 30 seconds
            _deviceStatusTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            // Device statuses are refreshed every 30 seconds, but only while the device list is
            // shown and holds at least one item. With a hidden or empty list the tick does
            // nothing.
            _deviceStatusTimer.Tick += async (_, __) =>
            {
                if (_deviceList.Visible && _deviceList.Items.Count > 0)
                {
                    await RefreshDeviceStatuses();
                }
            };
        }

        // Initialize panel collapse animation
        private void InitializeCollapseAnimation()
        {
            // The 10 ms tick drives OnCollapseAnimationTick, which moves the panel 20 pixels per
            // tick, so a 160-pixel change takes about eight ticks.
            _collapseAnimationTimer = new System.Windows.Forms.Timer
            {
                Interval = 10 // 10ms interval for smooth animation
            };
            _collapseAnimationTimer.Tick += OnCollapseAnimationTick;
        }

        // Handle clicks on the Sources label to toggle panel collapse
        private void OnSourcesLabelClick(object sender, EventArgs e)
        {
            // The label click only forwards to ToggleSourcesPanel, which ignores clicks while an
            // animation is running.
            ToggleSourcesPanel();
        }

        // Toggle the Sources panel collapse state
        private void ToggleSourcesPanel()
        {
            // Returning while the timer runs stops a second click from flipping the flag
            // mid-animation, which would leave the target height out of step with the collapse
            // state.
            if (_collapseAnimationTimer?.Enabled == true)
                return; // Ignore clicks during animation

            // The flag flips first, and everything after it reads the new value: the label arrow,
            // the saved config, the target height and the final visibility set in the last
            // animation tick.
            _isSourcesPanelCollapsed = !_isSourcesPanelCollapsed;

            // Update the Sources label symbol
            _sourcesLabel.Text = _isSourcesPanelCollapsed ? "▶ Available Sources:" : "▼ Available Sources:";

            // Save the collapse state to config
            ConfigManager.UpdateConfig(config =>
            {
                // Saving here, independent of SaveBounds, means the collapse state is remembered
                // even while the window is maximised.
                config.MainWindow.SourcesPanelCollapsed = _isSourcesPanelCollapsed;
            }, "Sources panel collapse state changed");

            // Ensure the panel is visible for animation
            if (!_isSourcesPanelCollapsed)
            {
                // When expanding, make sure the panel and its contents are visible for animation
                _sourcesList.Visible = true;
            }

            // Set target height based on collapse state
            if (_isSourcesPanelCollapsed)
            {
                // Collapse to just header height
                _targetSourcesPanelHeight = _collapsedSourcesPanelHeight;
            }
            else
            {
                // Expand to show all sources with header (calculate after ensuring content is visible)
                _targetSourcesPanelHeight = CalculateExpandedSourcesPanelHeight();

                // Ensure the panel and list are both visible for animation
                _sourcesPanel.Visible = true;
                // The list is made visible before the height is calculated and before the
                // animation starts, so its items are laid out as the panel grows. When collapsing,
                // the list stays visible until the final tick hides it, so its rows shrink away
                // with the panel. Redraw suspended below is resumed only in
                // OnCollapseAnimationTick, once the target height is reached.
                _sourcesList.Visible = true;
            }

            // Disable redraw during animation to prevent flicker
            SuspendFormRedraw();

            // Start animation
            _collapseAnimationTimer?.Start();
        }

        // Animate the panel collapse/expand
        private void OnCollapseAnimationTick(object sender, EventArgs e)
        {
            // Check if animation is complete - allow for small rounding errors
            if (Math.Abs(_sourcesPanel.Height - _targetSourcesPanelHeight) <= 20) // Increased from 2 to 20 pixels
            {
                // Each step is clamped to the target, and the 20-pixel snap tolerance equals the
                // step, so the panel never passes the target. For example, collapsing from 178 to
                // a target of 40 goes 158, 138, 118, 98, 78, 58, then snaps to 40 because 18 is
                // within range. This branch is the only place the timer stops and redraw is
                // resumed.
                _sourcesPanel.Height = _targetSourcesPanelHeight;
                _collapseAnimationTimer.Stop();

                // Visibility handling for collapsed and expanded states
                if (_isSourcesPanelCollapsed)
                {
                    // Hide the list view when fully collapsed
                    _sourcesList.Visible = false;

                    // IMPORTANT: Use a separate direct method with constant height
                    // Temporarily disable MinimumSize constraint to allow form to shrink
                    var originalMinSize = this.MinimumSize;
                    // MinimumSize is dropped to zero height around the assignment below so that
                    // the collapsed height is not raised to the form's minimum. The original value
                    // is restored straight afterwards.
                    this.MinimumSize = new Size(this.Width, 0);

                    // Force an exact window height when fully collapsed
                    int collapsedHeight = _ctrlPanel.Bottom + _sourcesPanel.Height + _statusPanel.Height + 10;
                    // The collapsed height is the control panel's bottom edge plus the sources
                    // panel at its header height, the status panel and a 10-pixel margin. A
                    // control panel ending at 200, a 40-pixel sources panel and a 30-pixel status
                    // bar give 280.
                    this.Height = collapsedHeight;

                    // Restore minimum size
                    this.MinimumSize = originalMinSize;

                    LoggingService.Debug("UI", $"Forced form height to {collapsedHeight} when collapsed");
                }
                else
                {
                    // When expanded, allow normal height adjustment based on content
                    AdjustFormHeightAfterCollapse();
                }

                // Re-enable redraw and force a complete redraw
                ResumeFormRedraw();
            }
            else
            {
                // Animate toward target height
                if (_sourcesPanel.Height < _targetSourcesPanelHeight)
                {
                    // Expanding - increase height
                    _sourcesPanel.Height = Math.Min(_sourcesPanel.Height + 20, _targetSourcesPanelHeight);
                }
                else
                {
                    // Collapsing - decrease height
                    _sourcesPanel.Height = Math.Max(_sourcesPanel.Height - 20, _targetSourcesPanelHeight);
                }

                // Position the panel to prevent overlap with controls above
                PositionSourcesPanel();

                // Continuously adjust form height to fit content during animation
                AdjustFormHeightAfterCollapse();
            }
        }

        // Adjust form height after collapse animation to remove unnecessary space
        private void AdjustFormHeightAfterCollapse()
        {
            // Only adjust if playback panel is visible
            if (!_playbackPanel.Visible)
                return;

            // Get the minimum height from config
            int minimumHeight = ConfigManager.Config.MinimumFormHeight;

            // Use simple approach if auto-resize is disabled
            if (!ConfigManager.Config.EnableAutoResize)
            {
                // Always use the fixed minimum height
                if (this.Height != minimumHeight)
                {
                    // With auto-resize off, every call forces the form to the configured
                    // MinimumFormHeight, whatever the content or collapse state. The method runs
                    // on every animation step and again on the final expand tick, and it returns
                    // early whenever the playback panel is hidden.
                    this.Height = minimumHeight;
                    LoggingService.Debug("UI", $"Applied fixed minimum height: {minimumHeight}px");
                }
                return;
            }

            // Auto-resize is enabled - use the dynamic height calculation
            // Find the bottommost control in playback panel to determine required height
            int bottomMostInPlayback = 0;

            // Check sources panel first if it's visible (highest priority)
            if (_sourcesPanel.Visible)
            {
                // When the sources panel is visible, its bottom edge alone sets the content
                // extent, because PositionSourcesPanel places it below the other top-docked
                // controls. Otherwise the lowest visible top-docked control is used, and
                // fill-docked or undocked controls are ignored.
                bottomMostInPlayback = _sourcesPanel.Bottom;
            }
            else
            {
                // Check all controls in playback panel
                foreach (Control ctrl in _playbackPanel.Controls)
                {
                    // Only count visible top-docked controls other than the sources panel
                    if (!ctrl.Visible || ctrl == _sourcesPanel || ctrl.Dock != DockStyle.Top)
                        continue;

                    // Find the bottom-most control in the playback panel
                    bottomMostInPlayback = Math.Max(bottomMostInPlayback, ctrl.Bottom);
                }
            }

            // Add margin for bottom padding that's less when collapsed
            // Using a negative value to drastically reduce space when collapsed
            int bottomMargin = _isSourcesPanelCollapsed ? -70 : 2;

            // Calculate the required height from the form's perspective
            int requiredHeight = bottomMostInPlayback + bottomMargin;

            // Only add status panel height if we're expanded - it can overlap when collapsed
            int margin = _isSourcesPanelCollapsed ? 5 : 25;
            // Worked example, expanded, with the sources panel ending at 400 and a 30-pixel status
            // panel: 400 + 2 = 402, then 402 + 30 + 25 = 457. Collapsed, with the panel ending at
            // 120: 120 - 70 = 50, then 50 + 30 + 5 = 85. The clamp below raises 85 to the larger
            // of the configured and form minimum heights when either is greater.
            int formHeight = requiredHeight + _statusPanel.Height + margin;

            // Log additional details about controls for debugging
            LoggingService.Debug("UI", $"Adjusting form height", new Dictionary<string, object>
            {
                ["BottomMostInPlayback"] = bottomMostInPlayback,
                ["ContentHeight"] = requiredHeight,
                ["StatusPanelHeight"] = _statusPanel.Height,
                ["RequiredHeight"] = formHeight,
                ["CurrentHeight"] = this.Height,
                ["SourcesPanelVisible"] = _sourcesPanel.Visible,
                ["SourcesPanelHeight"] = _sourcesPanel.Height,
                ["SourcesPanelBottom"] = _sourcesPanel.Visible ? _sourcesPanel.Bottom : 0,
                ["IsCollapsed"] = _isSourcesPanelCollapsed
            });

            // Only adjust if there's a significant difference
            if (Math.Abs(this.Height - formHeight) > 5) // Increase threshold to 5 pixels
            {
                // Set height based on required height - ensure we never exceed maximum height
                // and we always use the fixed minimum height from config
                formHeight = Math.Max(
                               Math.Max(minimumHeight, this.MinimumSize.Height),
                               Math.Min(this.MaximumSize.Height, formHeight));

                // This is reached only when the height differs by more than five pixels, so
                // per-tick calls during the animation do not keep nudging the form. The result is
                // bounded below by both MinimumFormHeight and MinimumSize.Height and above by
                // MaximumSize.Height.
                LoggingService.Debug("UI", $"Setting form height from {this.Height} to {formHeight}");
                this.Height = formHeight;
                LoggingService.Debug("UI", $"Form height after setting: {this.Height}");
            }
        }

        //  calculate the expanded height of the sources panel - dynamically based on source count
        private int CalculateExpandedSourcesPanelHeight()
        {
            // Count actual visible sources (playback sources should be filtered already)
            int itemCount = _sourcesList.Items.Count;

            // Log the source count to help debug
            LoggingService.Debug("UI", $"CalculateExpandedSourcesPanelHeight: {itemCount} visible sources in list");

            // Height calculation for full display
            int itemHeight = 22; // Default minimum height
            // Row height is measured from the first item's rectangle when there is one, with a
            // fallback of 22 pixels for an empty list or an item not yet laid out. Five 22-pixel
            // items need 25 + 110 + 5 = 140 for the list and 28 + 140 + 10 = 178 for the panel. An
            // empty list gives 68, raised to 100, and 20 items give 508, capped at 400.
            if (_sourcesList.Items.Count > 0 && _sourcesList.GetItemRect(0) != Rectangle.Empty)
            {
                // Get actual height of an item if available, otherwise use default
                itemHeight = _sourcesList.GetItemRect(0).Height;
            }

            // These pixel sizes are literals rather than values read from the controls, so they
            // have to change along with any font or header style change.
            int labelHeight = 28;          // Header label height
            int listViewHeaderHeight = 25; // ListView header height
            int listViewPadding = 5;       // Padding inside the ListView
            int panelPadding = 10;         // Extra padding at the bottom of the panel

            // Calculate the height needed for the ListView itself
            // Include a bit of extra space to make sure there's no scrollbar by default
            int listViewHeight = listViewHeaderHeight + (itemCount * itemHeight) + listViewPadding;

            // Add the heights of the label and listview together
            int totalHeight = labelHeight + listViewHeight + panelPadding;

            // For debugging
            LoggingService.Verbose("UI", "Calculating sources panel height", new Dictionary<string, object>
            {
                ["ItemCount"] = itemCount,
                ["ItemHeight"] = itemHeight,
                ["HeaderHeight"] = labelHeight,
                ["ColumnHeaderHeight"] = listViewHeaderHeight,
                ["ListViewHeight"] = listViewHeight,
                ["CalculatedHeight"] = totalHeight
            });

            // Ensure reasonable limits based on common full height (350px) for 8 sources
            return Math.Min(400, Math.Max(100, totalHeight)); // Limit to 400px max to fit better on screen
        }

        // Position the sources panel to avoid overlap with controls above
        private void PositionSourcesPanel()
        {
            // The panel is placed 2 pixels below the lowest visible top-docked control of the
            // playback panel and inset 5 pixels on each side, so its width is the playback panel's
            // client width minus 10. Nothing happens while the playback panel is hidden or the
            // sources panel does not exist yet.
            if (_sourcesPanel == null || !_playbackPanel.Visible)
                return;

            // Find the bottom-most point of controls in the playback panel that would overlap
            int topPosition = 0;
            int bottomMostPoint = 0;

            // Check the top-docked controls in playback panel
            foreach (Control ctrl in _playbackPanel.Controls)
            {
                // Only visible top-docked siblings count, because those stack from the top edge
                // and decide where free space begins.
                if (ctrl != _sourcesPanel && ctrl.Visible && ctrl.Dock == DockStyle.Top)
                {
                    bottomMostPoint = Math.Max(bottomMostPoint, ctrl.Bottom);
                }
            }

            // Add a small margin to provide a buffer between controls
            topPosition = bottomMostPoint + 2;

            // Update the panel's position and size - maintain - squeezed width with small margin now
            _sourcesPanel.Location = new Point(5, topPosition);
            // Columns are resized after every width change, including each animation tick, so the
            // source column keeps tracking the panel width.
            _sourcesPanel.Width = _playbackPanel.ClientSize.Width - 10;

            // Resize list view columns to match available width
            ResizeSourcesListColumns();
        }

        // Resize sources list view columns to fit container
        private void ResizeSourcesListColumns()
        {
            // The star and status columns get fixed widths of 40 and 50, and the source column
            // takes the rest minus 4 pixels, never less than 100. More than nine items is taken to
            // mean a vertical scrollbar is shown, so its width is subtracted first. For example, a
            // 300-pixel client area with 12 items and a 17-pixel scrollbar leaves 283, giving a
            // source column of 189. At least three columns must exist once any do, since indexes 0
            // to 2 are written.
            if (_sourcesList == null || _sourcesList.Columns.Count == 0)
                return;

            // Get available width
            int totalWidth = _sourcesList.ClientSize.Width;

            // Account for scrollbar if visible
            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
            if (_sourcesList.Items.Count > 9)
            {
                totalWidth -= scrollBarWidth;
            }

            // Adjust star column width to be slightly smaller
            _sourcesList.Columns[0].Width = 40; // Star column slightly smaller
            _sourcesList.Columns[2].Width = 50; // Status column slightly smaller

            // Give the rest to Source column
            int sourceWidth = totalWidth - 40 - 50 - 4; // subtract column widths + padding
            if (sourceWidth < 100)
            {
                // With the 100-pixel floor, the three columns can together be wider than the
                // list's client area.
                sourceWidth = 100; // Minimum width for mobile design
            }

            // Set explicit column widths to fit container
            _sourcesList.Columns[1].Width = sourceWidth;
        }

        // Resize device list columns to fit container - override the designer fixed sizes
        private void ResizeDeviceListColumns()
        {
            // The device list splits its client width minus 4 pixels into a 30-pixel star column,
            // a 25-pixel status column and a device column that takes the rest, with a 150-pixel
            // floor. A 250-pixel client gives 246 and a device column of 191, while a 180-pixel
            // client gives 121, raised to 150. A client width of 4 pixels or less falls back to
            // fixed widths of 30, 190 and 25.
            if (_deviceList == null || _deviceList.Columns.Count == 0)
                return;

            // Get a MUCH smaller available width
            int availableWidth = _deviceList.ClientSize.Width - 4; // Small padding

            // If we have a valid width, use it, otherwise use a much smaller default
            if (availableWidth > 0)
            {
                // Adjust column widths - star column even smaller
                int starColumnWidth = 30;
                int statusColumnWidth = 25;
                int deviceColumnWidth = availableWidth - starColumnWidth - statusColumnWidth;

                // Ensure minimum width for device text readability
                if (deviceColumnWidth < 150)
                {
                    deviceColumnWidth = 150;
                }

                // Set explicit column widths - star column even smaller
                _deviceList.Columns[0].Width = starColumnWidth;
                _deviceList.Columns[1].Width = deviceColumnWidth;
                _deviceList.Columns[2].Width = statusColumnWidth;
            }
            else
            {
                // Fallback - much smaller sizes that will definitely work in any window
                _deviceList.Columns[0].Width = 30;  // Star column - much smaller
                _deviceList.Columns[1].Width = 190; // Device column
                _deviceList.Columns[2].Width = 25;  // Status column
            }
        }

        // Process volume changes safely, ensuring only the final value is sent
        private void VolumeThrottleTimer_Callback(object? state)
        {
            // This runs on a thread-pool thread whenever the throttle timer fires. The pending
            // flag is checked and cleared under _volumeThrottleLock, so however many changes were
            // recorded since the last fire, only the value held in _pendingVolumeValue at this
            // moment is sent. It returns without sending if nothing is pending, the controller is
            // null or the timer has been cleared.
            int volumeValue;

            // Get the pending value with thread safety
            lock (_volumeThrottleLock)
            {
                if (!_volumeUpdatePending || _ctrl == null || _volumeThrottleTimer == null)
                {
                    // A queued value that cannot be sent is dropped and ends the change it
                    // started, so volume refreshes are not held back.
                    if (_volumeUpdatePending) _isSettingVolume = _volumeUpdatePending = false;
                    return;
                }

                // Only process the final volume value after debounce period
                _volumeUpdatePending = false;
            }

            // The value is copied into a local so the background send uses exactly this value even
            // if the field changes afterwards.
            volumeValue = _pendingVolumeValue;

            // Don't dispose timer here - it can be reused for future volume changes

            // Use Task.Run to prevent UI blocking
            _ = Task.Run(async () =>
            {
                // The send runs on the thread pool and is not awaited. A failure is logged as a
                // warning with the requested percentage and is not retried, so the device keeps
                // its old volume until the next change is sent.
                try
                {
                    if (_ctrl != null)
                    {
                        // Send the final volume value only
                        await _ctrl.SetVolumeAsync(volumeValue);
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("DEVICE", $"Failed to set volume to {volumeValue}%: {ex.Message}");
                }
                _isSettingVolume = false;
            });
        }

        // Setup UI components
        private void InitializeUI()
        {
            // Subscribe to configuration changes to handle global hotkey updates
            ConfigManager.ConfigReloaded += OnConfigReloaded;

            // Initialize tooltips
            _toolTip = new ToolTip
            {
                AutomaticDelay = 750,
                AutoPopDelay = 6000,
                InitialDelay = 750,
                ReshowDelay = 500
            };

            // Create star icons for the favorite column
            SetupStarIcons();

            // Device list setup
            SetupDeviceListView();

            // About panel setup
            SetupAboutPanel();

            // Playback controls setup
            SetupPlaybackPanel();

            // Status panel setup
            SetupStatusPanel();

            // Create floating animation controls
            SetupFloatingIcons();

            // Create system tray icon
            SetupSystemTray();

            // Initialize logging service - will be reconfigured when device is selected
            LoggingService.Initialize();

            // Apply theme to form and all controls
            ThemeManager.ApplyThemeToForm(this);
            // Setup follows a fixed order: the ConfigReloaded handler is attached first, then
            // tooltips, star icons, panels, floating icons and the tray are built, logging is
            // initialised, and only then is the theme applied so it reaches every control already
            // created. The ThemeChanged subscription comes last, so later theme switches run
            // OnThemeChanged, which repeats ApplyThemeToForm and then recolours the items this
            // form owns.
            ThemeManager.ThemeChanged += OnThemeChanged;
        }

        // Handle theme changes to update all themed controls
        private void OnThemeChanged(ThemeColors colors)
        {
            // When ThemeChanged is raised off the UI thread, the handler invokes itself
            // synchronously on the form's thread and returns; a disposed form skips that step. Any
            // exception during recolouring, including one from Invoke, is caught and logged as a
            // warning, so it never reaches the code that raised the event.
            try
            {
                if (!IsDisposed && InvokeRequired)
                {
                    Invoke(new Action<ThemeColors>(OnThemeChanged), colors);
                    return;
                }

                // Apply theme to entire form and all controls
                ThemeManager.ApplyThemeToForm(this);

                // Update the application icon when theme changes
                UpdateAppIcon();

                // Update the About tab icon if it exists
                if (_aboutIconPictureBox != null)
                {
                    // The About icon is refreshed using a dark flag taken from the current theme;
                    // the icon file name is the same for both themes.
                    var isDark = ThemeManager.CurrentTheme == AppTheme.Dark;
                    var iconFile = "appicon.ico";
                    UpdateAboutIcon(iconFile, isDark);
                }

                // Update About panel controls explicitly
                if (_aboutPanel?.Controls.Count > 0)
                {
                    // Each direct child of the About panel is recoloured first. The two link
                    // labels are then found by name anywhere inside the panel and given the link
                    // colour, overriding whatever the per-control update set on them.
                    _aboutPanel.BackColor = colors.PanelColor;

                    foreach (Control control in _aboutPanel.Controls)
                    {
                        UpdateAboutPanelControlColors(control, colors);
                    }

                    var homepageLabel = _aboutPanel.Controls.Find("homepageLinkLabel", true).FirstOrDefault() as Label;
                    if (homepageLabel != null) homepageLabel.ForeColor = colors.LinkColor;

                    var urlLabel = _aboutPanel.Controls.Find("urlLinkLabel", true).FirstOrDefault() as Label;
                    if (urlLabel != null) urlLabel.ForeColor = colors.LinkColor;
                }

                // Update star icons for theme-aware colors (gold works in both themes)
                SetupStarIcons();

                // Update device list items specifically for star items
                if (_deviceList != null)
                {
                    // Ensure star icons are properly assigned
                    _deviceList.SmallImageList = _starIcons;

                    // Update item colors based on selection or connection state
                    foreach (ListViewItem item in _deviceList.Items)
                    {
                        // SetupStarIcons has just built a new ImageList, which is why it is
                        // reassigned to the device list above. Items are matched to the current
                        // device by the IP string in their Tag, and items with any other Tag are
                        // left unchanged.
                        if (item.Tag is string deviceIp)
                        {
                            // The current device gets the accent colour on both its name and its
                            // status cell. Other items are coloured by the glyph in their third
                            // column, and any text other than the green online glyph is treated as
                            // offline.
                            if (deviceIp == _currentIp)
                            {
                                // Currently selected device - use theme accent color
                                item.ForeColor = colors.AccentColor;
                                item.SubItems[2].ForeColor = colors.AccentColor;
                            }
                            else
                            {
                                // Use muted color for discovered devices, error color for offline
                                if (item.SubItems[2].Text == "🟢") // Online status
                                {
                                    item.ForeColor = colors.ForegroundColor;
                                    item.SubItems[2].ForeColor = colors.SuccessColor;
                                }
                                else // Offline status
                                {
                                    item.ForeColor = colors.MutedColor;
                                    item.SubItems[2].ForeColor = colors.ErrorColor;
                                }
                            }
                        }
                    }

                    // Force refresh to show icon changes
                    _deviceList.Refresh();
                }

                // Update Sources label color based on theme
                if (_sourcesLabel != null)
                {
                    // These three labels use a fixed light grey in the dark theme and black
                    // otherwise, not a value from ThemeColors.
                    _sourcesLabel.ForeColor = ThemeManager.CurrentTheme == AppTheme.Dark
                        ? Color.FromArgb(200, 200, 200)
                        : Color.Black;
                }

                // Update Referesh icon color based on theme
                if (_sourcesManagerIcon != null)
                {
                    _sourcesManagerIcon.ForeColor = ThemeManager.CurrentTheme == AppTheme.Dark
                        ? Color.FromArgb(200, 200, 200)
                        : Color.Black;
                }

                // Update Current Source Name label color based on theme
                if (_currentSourceName != null)
                {
                    _currentSourceName.ForeColor = ThemeManager.CurrentTheme == AppTheme.Dark
                        ? Color.FromArgb(200, 200, 200)  // Light grey for dark theme
                        : Color.Black;                    // Black for light theme
                }

                // Update sources list context menu if it exists
                if (_sourcesList?.ContextMenuStrip != null)
                {
                    _sourcesList.ContextMenuStrip.BackColor = colors.PanelColor;
                    _sourcesList.ContextMenuStrip.ForeColor = colors.ForegroundColor;
                }

                // Update system tray menu if it exists
                if (_trayMenu != null)
                {
                    _trayMenu.BackColor = colors.PanelColor;
                    _trayMenu.ForeColor = colors.ForegroundColor;
                }

                // Update mute button color (only if not muted - if muted, our custom paint handles it)
                if (_muteBtn != null && !_isMuted)
                {
                    // Button colours are read from ThemeManager.CurrentColors, not from the colors
                    // argument passed to this handler.
                    _muteBtn.BackColor = ThemeManager.CurrentColors.PanelColor;
                    _muteBtn.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                }


                // Update nightmode button color (only if not in night mode - if in night mode, our custom paint handles it)
                if (_nightModeBtn != null && _nightModeBtn.BackColor != Color.FromArgb(64, 64, 128))
                {
                    // The night-mode button is recoloured only while its back colour differs from
                    // that fixed value, so a button currently showing that colour keeps it.
                    _nightModeBtn.BackColor = ThemeManager.CurrentColors.PanelColor;
                    _nightModeBtn.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                }

                // Update the sourcesList without causing lots of flicker
                if (_sourcesList != null && _sourcesList.Items.Count > 0)
                {
                    // Generate proper theme-appropriate color icons for existing items
                    _sourceIconsList.Images.Clear();

                    // Check current theme for proper color selection
                    bool isDarkTheme = ThemeManager.CurrentTheme == AppTheme.Dark;

                    // The source image list is cleared and refilled with one 32x32 image per
                    // SourceId for the current theme, and every item's ImageKey is set again. A
                    // missing icon maps to a shared transparent bitmap that is added under
                    // "default" only once per rebuild.
                    foreach (ListViewItem item in _sourcesList.Items)
                    {
                        // Check if this source contains a Source object in the Tag
                        if (item.Tag is Source source)
                        {
                            // Check if this is a favorite source by looking at font style
                            bool isSourceFavorite = item.Font?.Bold == true;

                            // Get the proper theme-appropriate icon using the unified helper
                            // Update icon - HIGH Detail 32x32 for consistency with buttons
                            var icon = SourceIconHelper.GetSourceIconScaled(source.Type, AppConstants.UI.SOURCE_ICON_SIZE, AppConstants.UI.SOURCE_ICON_SIZE, isDarkTheme, source.SourceId);

                            // Use source-specific unique key for the icon
                            string iconKey = source.SourceId;

                            // Add icon to image list
                            if (icon != null)
                            {
                                _sourceIconsList.Images.Add(iconKey, icon);
                                // Set the image for this item
                                item.ImageKey = iconKey;
                            }
                            else
                            {
                                // Use a shared default icon key
                                iconKey = "default";
                                if (!_sourceIconsList.Images.ContainsKey(iconKey))
                                {
                                    // The default image is an empty 32x32 bitmap cleared to
                                    // transparent, which keeps rows without an icon aligned with
                                    // the others.
                                    var defaultBitmap = new Bitmap(AppConstants.UI.SOURCE_ICON_SIZE, AppConstants.UI.SOURCE_ICON_SIZE);
                                    using (Graphics defaultGraphics = Graphics.FromImage(defaultBitmap))
                                    {
                                        defaultGraphics.Clear(Color.Transparent);
                                    }
                                    _sourceIconsList.Images.Add(iconKey, defaultBitmap);
                                }
                                // Set the image for this item
                                item.ImageKey = iconKey;
                            }

                            // Update source name color based on theme
                            if (isSourceFavorite)
                            {
                                // For favorite items, adjust color based on theme
                                if (isDarkTheme)
                                {
                                    // Favourite status comes from the bold font, not from the
                                    // Source object, so an item whose font is not bold gets the
                                    // non-favourite colours.
                                    item.BackColor = Color.FromArgb(77, 77, 128); // Darker purple in dark mode
                                    item.ForeColor = Color.White; // Light text in dark mode
                                }
                                else
                                {
                                    item.BackColor = Color.FromArgb(230, 244, 255); // Light blue in light mode
                                    item.ForeColor = Color.FromArgb(0, 90, 158); // Dark blue text in light mode
                                }
                            }
                            else
                            {
                                // For regular items, use source type color with theme adaptation
                                item.BackColor = _sourcesList.BackColor;
                                // Non-favourite items take the list's own back colour and a fore
                                // colour chosen by source type.
                                item.ForeColor = SourceColorHelper.GetSourceTypeColor(source.Type);
                            }
                        }
                    }

                    // Force refresh to prevent visual corruption when clicked
                    _sourcesList.Refresh();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Warning("THEME", $"Error applying theme to DeviceForm", ex);
            }
        }

        // Initialize configuration and apply settings
        private void InitializeConfiguration()
        {
        }

        /// <summary>
        /// Refreshes global hotkey registration based on current settings
        /// </summary>
        public void RefreshGlobalHotkeys()
        {
            // Turning hotkeys off here unregisters and disposes the manager and clears the field,
            // so turning them on later builds a new one through InitializeGlobalHotkeys. While
            // they stay enabled, an existing manager is refreshed in place.
            // InitializeGlobalHotkeys also requires RegisterGlobalHotkeys, so with that flag off
            // this method creates nothing.
            if (!ConfigManager.Config.EnableGlobalHotkeys)
            {
                // Properly unregister hotkeys and destroy manager instead of leaving it dormant
                if (_globalHotkeyManager != null)
                {
                    _globalHotkeyManager.UnregisterHotkeys();
                    _globalHotkeyManager.Dispose();
                    _globalHotkeyManager = null;

                    LoggingService.Info("HOTKEYS", "Global hotkeys disabled and cleaned up");
                }
            }
            else
            {
                // Refresh or create hotkey manager
                if (_globalHotkeyManager != null)
                {
                    _globalHotkeyManager.RefreshHotkeys();
                    LoggingService.Info("HOTKEYS", "Global hotkeys refreshed from settings");
                }
                else
                {
                    InitializeGlobalHotkeys();
                }
            }
        }

        // Handle global hotkey configuration changes when config is reloaded
        private void HandleGlobalHotkeyConfigChange(AppConfig newConfig)
        {
            // Hotkeys stay active only when both EnableGlobalHotkeys and RegisterGlobalHotkeys are
            // set in the new config. Unlike RefreshGlobalHotkeys, turning them off here only
            // unregisters and keeps the manager, so a later enable refreshes that same instance
            // and its handlers instead of creating a new one. Errors are logged and not rethrown.
            try
            {
                LoggingService.Info("CONFIG_RELOAD", $"Handling global hotkey config change. Enable={newConfig.EnableGlobalHotkeys}, Register={newConfig.RegisterGlobalHotkeys}");

                if (newConfig.EnableGlobalHotkeys && newConfig.RegisterGlobalHotkeys)
                {
                    if (_globalHotkeyManager != null)
                    {
                        // Refresh existing hotkeys
                        LoggingService.Info("CONFIG_RELOAD", "Refreshing existing global hotkeys");
                        _globalHotkeyManager.RefreshHotkeys();
                    }
                    else
                    {
                        // Initialize new hotkey manager
                        LoggingService.Info("CONFIG_RELOAD", "Creating new global hotkey manager");
                        InitializeGlobalHotkeys();
                    }
                }
                else
                {
                    // Unregister if disabled
                    if (_globalHotkeyManager != null)
                    {
                        LoggingService.Info("CONFIG_RELOAD", "Global hotkeys disabled, unregistering");
                        _globalHotkeyManager.UnregisterHotkeys();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("CONFIG_RELOAD", $"Error handling global hotkey config change", ex);
            }
        }

        //  Initialize global system-wide hotkeys
        private void InitializeGlobalHotkeys()
        {
            // A manager is created only when both config flags are set and the form has a window
            // handle, because the manager is constructed with that handle. If a manager already
            // exists it is only refreshed, which also stops the event handlers below from being
            // attached twice. Any exception is logged and not rethrown.
            try
            {

                LoggingService.Info("HOTKEYS", "=== GLOBAL HOTKEY INITIALIZATION START ===");
                LoggingService.Info("HOTKEYS", $"Window Handle: {this.Handle}");
                LoggingService.Info("HOTKEYS", $"EnableGlobalHotkeys: {ConfigManager.Config.EnableGlobalHotkeys}");
                LoggingService.Info("HOTKEYS", $"RegisterGlobalHotkeys: {ConfigManager.Config.RegisterGlobalHotkeys}");
                LoggingService.Info("HOTKEYS", $"Current Manager Instance: {(_globalHotkeyManager != null ? "EXISTS" : "NULL")}");

                if (!ConfigManager.Config.EnableGlobalHotkeys || !ConfigManager.Config.RegisterGlobalHotkeys)
                {
                    LoggingService.Info("HOTKEYS", $"Global hotkeys are disabled in configuration (Enable: {ConfigManager.Config.EnableGlobalHotkeys}, Register: {ConfigManager.Config.RegisterGlobalHotkeys})");
                    return;
                }

                if (this.Handle == IntPtr.Zero)
                {
                    LoggingService.Error("HOTKEYS", "Cannot initialize global hotkeys - window handle is invalid");
                    return;
                }

                if (_globalHotkeyManager != null)
                {
                    LoggingService.Debug("HOTKEYS", "GlobalHotkeyManager already exists, refreshing registration");
                    _globalHotkeyManager.RefreshHotkeys();
                    LoggingService.Info("HOTKEYS", "Global hotkeys refreshed successfully");
                    return;
                }

                LoggingService.Info("HOTKEYS", "Creating new GlobalHotkeyManager instance");
                _globalHotkeyManager = new GlobalHotkeyManager(this.Handle);
                LoggingService.Info("HOTKEYS", "GlobalHotkeyManager created successfully");

                // Subscribe to events
                _globalHotkeyManager.VolumeUpPressed += async (source) =>
                {
                    LoggingService.Info("GLOBAL_HOTKEY", "Volume Up hotkey pressed", new Dictionary<string, object>
                    {
                        ["Source"] = source
                    });
                    // The volume toast is shown after the change has been awaited, so it reports
                    // the slider value after the step; if the slider is missing it reports 0.
                    await OnVolumeUp();

                    // Show toast notification for hotkey
                    int currentVolume = _volumeSlider?.Value ?? 0;
                    ShowGlobalHotkeyToast($"🔊 Volume: {currentVolume}%");
                };

                _globalHotkeyManager.VolumeDownPressed += async (source) =>
                {
                    LoggingService.Info("GLOBAL_HOTKEY", "Volume Down hotkey pressed", new Dictionary<string, object>
                    {
                        ["Source"] = source
                    });
                    await OnVolumeDown();

                    // Show toast notification for hotkey
                    int currentVolume = _volumeSlider?.Value ?? 0;
                    ShowGlobalHotkeyToast($"🔉 Volume: {currentVolume}%");
                };

                _globalHotkeyManager.PlayPausePressed += async () =>
                {
                    // The play/pause toast text is chosen before the toggle runs, so while playing
                    // it reads Pause, the action about to happen. The mute toast below works the
                    // same way from _isMuted.
                    LoggingService.Info("GLOBAL_HOTKEY", "Play/Pause hotkey pressed");

                    // Show toast notification for hotkey
                    ShowGlobalHotkeyToast(_isPlaying ? "⏸\uFE0F Pause" : "▶\uFE0F Play");

                    await OnPlayPause();
                };

                _globalHotkeyManager.NextTrackPressed += async () =>
                {
                    LoggingService.Info("GLOBAL_HOTKEY", "Next Track hotkey pressed");

                    // Show toast notification for hotkey
                    ShowGlobalHotkeyToast("⏭\uFE0F Next Track");

                    await OnNextTrack();
                };

                _globalHotkeyManager.PrevTrackPressed += async () =>
                {
                    LoggingService.Info("GLOBAL_HOTKEY", "Previous Track hotkey pressed");

                    // Show toast notification for hotkey
                    ShowGlobalHotkeyToast("⏮\uFE0F Previous Track");

                    await OnPreviousTrack();
                };

                _globalHotkeyManager.MutePressed += async () =>
                {
                    LoggingService.Info("GLOBAL_HOTKEY", "Mute hotkey pressed");

                    // Show toast notification for hotkey
                    ShowGlobalHotkeyToast(_isMuted ? "🔊 Unmuted" : "🔇 Muted");

                    await OnMuteToggle();
                };

                LoggingService.Debug("HOTKEYS", "Registering global hotkeys");
                // Registration comes only after all six handlers are attached, so every registered
                // hotkey already has a handler.
                _globalHotkeyManager.RegisterHotkeys();
                LoggingService.Info("HOTKEYS", "Global hotkeys initialized and registered successfully");
            }
            catch (Exception ex)
            {
                LoggingService.Error("HOTKEYS", "Failed to initialize global hotkeys", ex);
            }
        }

        // Show toast notification for global hotkey actions
        private void ShowGlobalHotkeyToast(string message)
        {
            // When called off the UI thread, the method posts itself to the form's thread with
            // BeginInvoke and returns at once, so the toast appears asynchronously.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => ShowGlobalHotkeyToast(message)));
                return;
            }

            if (ConfigManager.Config.EnableToastNotifications)
            {
                // Always show hotkey toasts regardless of tooltip duration setting
                LoggingService.Debug("TOAST", $"Showing global hotkey toast: {message}");
                // Hotkey toasts always last 1500 ms with informational priority, and they are
                // skipped only when toast notifications are turned off.
                ToastNotification.Show(message, 1500, ToastForm.AttractMode.None, ToastPriority.Info); // Short 1.5 second notification
            }
            else
            {
                LoggingService.Debug("TOAST", $"Toast notifications disabled, not showing: {message}");
            }
        }

        // Setup star icons
        private void SetupStarIcons()
        {
            // star images for the favorite column
            _starIcons?.Dispose();
            _starIcons = new ImageList
            {
                ImageSize = new Size(20, 20),
                ColorDepth = ColorDepth.Depth32Bit,
                TransparentColor = Color.Transparent
            };

            // Create empty star bitmap (outline) with transparency
            var emptyStar = CreateStarBitmap(false);

            // Create filled star bitmap with transparency
            var filledStar = CreateStarBitmap(true);

            // Each call creates a new 20x20, 32-bit ImageList holding an outline star under
            // "empty" and a filled star under "filled", and replaces _starIcons, whose old
            // ImageList is disposed above. Any list still showing the old ImageList must be given
            // the new one, as OnThemeChanged does for the device list.
            _starIcons.Images.Add("empty", emptyStar);
            _starIcons.Images.Add("filled", filledStar);
        }

        // Create star bitmap
        private Bitmap CreateStarBitmap(bool filled)
        {
            // Draws a five-pointed star as a 10-vertex polygon centred at (10, 10) onto a
            // transparent 32-bit bitmap, alternating an outer radius of 8 with an inner radius of
            // 3.5. Filled stars are gold with a 1-pixel dark goldenrod edge; empty stars are only
            // a 1.5-pixel grey outline.
            var bitmap = new Bitmap(20, 20, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                var path = new System.Drawing.Drawing2D.GraphicsPath();

                // Calculate star points with slightly fatter proportions
                float centerX = 10f;
                float centerY = 10f;
                float outerRadius = 8f;   // slightly larger radius for better visibility
                float innerRadius = 3.5f;  // slightly larger inner radius for better proportions

                var points = new PointF[10];
                for (int i = 0; i < 10; i++)
                {
                    // Vertices are 36 degrees apart, starting at -90 degrees so the first point is
                    // at the top. For example, i = 0 gives (10, 2), and i = 1, at -54 degrees with
                    // radius 3.5, gives about (12.06, 7.17).
                    float angle = (float)(i * Math.PI / 5 - Math.PI / 2);
                    float radius = (i % 2 == 0) ? outerRadius : innerRadius;
                    points[i] = new PointF(
                        centerX + radius * (float)Math.Cos(angle),
                        centerY + radius * (float)Math.Sin(angle)
                    );
                }

                path.AddPolygon(points);

                if (filled)
                {
                    using (var brush = new SolidBrush(Color.Gold))
                        g.FillPath(brush, path);
                    using (var pen = new Pen(Color.DarkGoldenrod, 1f))
                        g.DrawPath(pen, path);
                }
                else
                {
                    using (var pen = new Pen(Color.Gray, 1.5f))
                        g.DrawPath(pen, path);
                }

                // The path is not in a using block, so it is disposed here explicitly; the bitmap
                // is returned to the caller still open.
                path.Dispose();
            }

            return bitmap;
        }

        // Suspend form redraw during animation to prevent logo flicker
        private void SuspendFormRedraw()
        {
            // The _isAnimationInProgress flag makes repeated calls do nothing until it is cleared,
            // so redraw is switched off only once per animation. WM_SETREDRAW with a zero wParam
            // stops the form, the sources panel and the playback panel from repainting while the
            // panel height changes each tick. ResumeFormRedraw, called from the final animation
            // tick, turns painting back on.
            if (!_isAnimationInProgress)
            {
                _isAnimationInProgress = true;

                // Use Windows API to disable redraw
                SendMessage(this.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

                // Also suspend any sub-panels to prevent their updates
                if (_sourcesPanel != null && _sourcesPanel.Handle != IntPtr.Zero)
                {
                    SendMessage(_sourcesPanel.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                }

                if (_playbackPanel != null && _playbackPanel.Handle != IntPtr.Zero)
                {
                    SendMessage(_playbackPanel.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }
    }
}
