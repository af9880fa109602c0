/*
 * Builds a window for managing a list of speaker IP addresses. It fetches each speaker's details
 * over the network, keeps them in an IP-keyed dictionary, and shows them either as a multi-column
 * table or as a list with a details pane. The IP list passed to the constructor is the only source
 * of rows: each table row carries its IP in Tag and each list entry carries it in
 * DeviceListItem.IP, and every action handler works from those keys. Names, hidden and favorite
 * flags, polling interval and hotkey settings live in ConfigManager.Config and are re-read on
 * every rebuild, so UpdateDeviceList must run after any config edit for it to show. Loading starts
 * in the constructor, and theme or config-reload events from static managers trigger rebuilds
 * until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using ixteVia.Services;
using ixteVia.Models;

namespace ixteVia.UI
{
    /// <summary>
    /// The form's state is the IP list, the fetched details and the current view flag. The two
    /// views share that state but keep separate selections: the table's ListView selection and the
    /// pivot ListBox selection.
    /// </summary>
    public class DeviceManagementForm : Form
    {
        /// <summary>
        /// Table view. Each ListViewItem's Tag holds the device IP string, which the handlers read
        /// back to act on the device. UpdateDeviceList rebuilds every cell from scratch.
        /// </summary>
        private readonly ListView _devicesList;
        /// <summary>
        /// Its text doubles as a busy indicator: LoadDevicesAsync and OnRefreshDevice change it and
        /// disable the button until their requests finish.
        /// </summary>
        private readonly Button _refreshBtn;
        private readonly Button _unhideBtn;
        private readonly Button _renameBtn;
        private readonly Button _removeBtn;
        private readonly Button _shutdownBtn;
        private readonly Button _restartBtn;
        private readonly Button _bluetoothBtn;
        private readonly Button _openLogBtn;
        private readonly Button _openSettingsBtn;
        private readonly Button _closeBtn;
        private readonly Button _toggleViewBtn;
        private readonly Label _instructionLabel;
        /// <summary>
        /// The same List instance the caller passed in, not a copy, so removals made by
        /// OnRemoveDevice are visible to the caller too. Its order does not matter for display,
        /// because both views sort by friendly name.
        /// </summary>
        private readonly List<string> _deviceIPs;
        /// <summary>
        /// Last fetched response per IP, or a placeholder with IsOnline false when the fetch
        /// returned null or threw. An IP with no entry yet is shown with Unknown or N/A fields.
        /// </summary>
        private readonly Dictionary<string, DeviceApiResponse> _deviceDetails;
        /// <summary>
        /// Shared by the buttons, the polling input, the table's per-cell hints and the brief Show
        /// messages. It is disposed in Dispose.
        /// </summary>
        private readonly ToolTip _toolTip;
        /// <summary>
        /// Set by the hide, rename and remove handlers when they edit config. Hide and remove check
        /// it to decide whether to save and rebuild.
        /// </summary>
        private bool _configChanged = false;
        
        // View panels for toggle functionality
        private readonly Panel _tableViewPanel;
        /// <summary>
        /// Master-detail view: the left panel holds the device ListBox and the right panel the
        /// read-only details text. Exactly one of this and _tableViewPanel is visible at a time.
        /// </summary>
        private readonly SplitContainer _pivotView;
        private readonly ListBox _deviceListBox;
        private readonly RichTextBox _deviceDetailsBox;
        private CheckBox _chkGlobalHotkeys;
        
        // Track current view state
        private bool _isTableView = true;

        /// <summary>
        /// Builds every control in code, wires events, then starts the first load without awaiting
        /// it, so the form can appear while requests are still in flight. A null list throws
        /// ArgumentNullException; an empty list just gives an empty table.
        /// </summary>
        public DeviceManagementForm(List<string> deviceIPs)
        {
            _deviceIPs = deviceIPs ?? throw new ArgumentNullException(nameof(deviceIPs));
            _deviceDetails = new Dictionary<string, DeviceApiResponse>();
            // Delays are in milliseconds. The tip appears after 0.5 s and stays for 5 s, with 0.1
            // s between adjacent controls. ShowAlways lets tips appear while the form is not the
            // active window.
            _toolTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 500,
                ReshowDelay = 100,
                ShowAlways = true
            };
            
            // Form setup
            Text = "Device Management";
            // At the default 1100 pixel width the first button row fits, since its last button,
            // Close, spans x 895 to 970.
            Size = new Size(1100, 600);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 500);
            
            // Instructions label
            _instructionLabel = new Label
            {
                Text = "Manage all devices and view their properties. Status icons: 🚫 Hidden, ✅ Online, ⚠️ Offline\nMulti-select: Hold Ctrl to select multiple devices. Shortcuts: Ctrl+A=Select All, F5=Refresh, F2=Rename\nCtrl+S=Shutdown, Ctrl+R=Restart, Ctrl+B=Bluetooth, Del=Remove, Space=Toggle Hide/Show, Ctrl+L=Open Log, Esc=Close",
                Dock = DockStyle.Top,
                Height = 65,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = SystemColors.ControlDarkDark,
                Padding = new Padding(10, 5, 10, 0)
            };
            
            // Table view (full ListView)
            _devicesList = new ListView
            {
                View = View.Details,
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = true,
                BackColor = ThemeManager.CurrentColors.PanelColor,
                ForeColor = ThemeManager.CurrentColors.ForegroundColor
            };
            
            // Custom owner-draw for headers if colors are customized
            if (ConfigManager.Config.EnableCustomListViewHeaders && !ConfigManager.Config.UseSystemHeaderColors)
            {
                // Owner-draw is switched on only when custom header colors are enabled and system
                // header colors are not requested. OnThemeChanged re-checks the same condition
                // later, so both places must test it the same way.
                _devicesList.OwnerDraw = true;
                _devicesList.DrawColumnHeader += OnDrawColumnHeader;
                _devicesList.DrawItem += OnDrawItem;
                _devicesList.DrawSubItem += OnDrawSubItem;
            }
            
            // Set up columns with more space for new fields
            _devicesList.Columns.Add("Device Name", 180);
            // Column positions matter elsewhere. Counting Device Name as 0, the mouse-move tooltip
            // treats 7 to 9 (Leader, Features, Device ID) specially, auto-size skips 9 to 11, and
            // copying takes 0 to 7. Inserting a column shifts all of these.
            _devicesList.Columns.Add("IP Address", 110);
            _devicesList.Columns.Add("Model", 130);
            _devicesList.Columns.Add("Power", 60);
            _devicesList.Columns.Add("Firmware", 85);
            _devicesList.Columns.Add("Serial", 105);
            _devicesList.Columns.Add("Role", 65);
            _devicesList.Columns.Add("Leader", 60);
            _devicesList.Columns.Add("Features", 120);
            _devicesList.Columns.Add("Device ID", 85);
            _devicesList.Columns.Add("System ID", 85);
            _devicesList.Columns.Add("Group ID", 85);
            
            // Events for table view
            _devicesList.DoubleClick += OnDeviceDoubleClick;
            // Drives per-cell tooltips; OnDeviceListMouseMove decides when a cell's full text is
            // shown.
            _devicesList.MouseMove += OnDeviceListMouseMove;
            
            // Subscribe to theme changes
            ThemeManager.ThemeChanged += OnThemeChanged;
            
            // Button panel
            Panel buttonPanel = new Panel { Dock = DockStyle.Top, Height = 80 };
            
            // Action buttons
            int btnX = 10;
            _refreshBtn = new Button
            {
                Text = "Refresh",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26),
                Font = new Font("Segoe UI", 9)
            };
            _refreshBtn.Click += OnRefreshDevice;
            
            // Each action button is 75 pixels wide and x advances by 80, leaving 5-pixel gaps:
            // Refresh 10, Visibility 90, Rename 170, Remove 250, Power 330, Restart 410, BT 490.
            btnX += 80;
            _unhideBtn = new Button
            {
                Text = "Visibility",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26)
            };
            _unhideBtn.Click += OnToggleHidden;
            
            
            btnX += 80;
            _renameBtn = new Button
            {
                Text = "Rename",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26)
            };
            _renameBtn.Click += OnRenameDevice;
            
            btnX += 80;
            _removeBtn = new Button
            {
                Text = "Remove",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26)
            };
            _removeBtn.Click += OnRemoveDevice;
            
            btnX += 80;
            _shutdownBtn = new Button
            {
                Text = "⏻ Power",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26)
            };
            _shutdownBtn.Click += OnShutdownDevice;
            
            btnX += 80;
            _restartBtn = new Button
            {
                Text = "🔄 Restart",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26)
            };
            _restartBtn.Click += OnRestartDevice;
            
            btnX += 80;
            _bluetoothBtn = new Button
            {
                Text = "🎧 BT",
                Location = new Point(btnX, 10),
                Size = new Size(75, 26)
            };
            _bluetoothBtn.Click += OnBluetoothPairing;
            // The BT button's label is short, so the tooltip carries the full description of what
            // it starts.
            _toolTip.SetToolTip(_bluetoothBtn, "Start Bluetooth pairing mode for selected device(s)");
            
            // Utility buttons
            _openLogBtn = new Button
            {
                Text = "Open Log",
                Location = new Point(575, 10),
                Size = new Size(75, 26),
                Font = new Font("Segoe UI", 9)
            };
            // Utility buttons keep the 80-pixel step at fixed positions 575, 655, 735, 815 and
            // 895. The first starts 10 pixels past the BT button's right edge at 565.
            _openLogBtn.Click += OnOpenLogFile;
            
            _openSettingsBtn = new Button
            {
                Text = "Settings",
                Location = new Point(655, 10),
                Size = new Size(75, 26),
                Font = new Font("Segoe UI", 9)
            };
            _openSettingsBtn.Click += OnOpenSettingsFolder;
            
            _toggleViewBtn = new Button
            {
                Text = "📋 Pivot",
                Location = new Point(735, 10),
                Size = new Size(75, 26),
                Font = new Font("Segoe UI", 9)
            };
            _toggleViewBtn.Click += OnToggleView;
            _toolTip.SetToolTip(_toggleViewBtn, "Toggle between table view and master-detail view");
            
            // A local, not a field: once added to the panel it is reachable only through the
            // panel's Controls and its Click handler.
            Button changeTrayIconBtn = new Button
            {
                Text = "Tray Icon",
                Location = new Point(815, 10),
                Size = new Size(75, 26),
                Font = new Font("Segoe UI", 9)
            };
            changeTrayIconBtn.Click += OnChangeTrayIcon;
            _toolTip.SetToolTip(changeTrayIconBtn, "Select custom system tray icon");
            
            // With DialogResult.OK a click closes the form when it was opened with ShowDialog. It
            // is also assigned as both AcceptButton and CancelButton below.
            _closeBtn = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                Location = new Point(895, 10),
                Size = new Size(75, 26),
                Font = new Font("Segoe UI", 9)
            };
            
            // Add polling interval controls to the second row
            var pollingLabel = new Label
            {
                Text = "Polling Interval:",
                Location = new Point(10, 45),
                Size = new Size(90, 20),
                TextAlign = ContentAlignment.MiddleLeft
            };
            
            // Minimum and Maximum are assigned before Value because object initializers run in the
            // order written. A stored interval outside 1 to 300 would make the Value assignment
            // throw ArgumentOutOfRangeException and abort construction.
            var pollingInput = new NumericUpDown
            {
                Location = new Point(105, 43),
                Size = new Size(60, 23),
                Minimum = 1,
                Maximum = 300,
                Value = ConfigManager.Config.PollingIntervalSeconds,
                Increment = 1
            };
            // The tooltip states the same 1 to 300 range as the control's bounds; keep them
            // together if the bounds change.
            _toolTip.SetToolTip(pollingInput, "Device status polling interval in seconds (1-300)");
            
            var pollingUnitLabel = new Label
            {
                Text = "seconds",
                Location = new Point(170, 45),
                Size = new Size(50, 20),
                TextAlign = ContentAlignment.MiddleLeft
            };
            
            var applyPollingBtn = new Button
            {
                Text = "Apply",
                Location = new Point(225, 42),
                Size = new Size(50, 23)
            };
            
            // Only a changed value is saved and logged, so pressing Apply with the stored value
            // does nothing. The old value is captured before the overwrite so the log records
            // both, for example 5 then 10. The confirmation tip appears 25 pixels above the button
            // for 2000 ms.
            applyPollingBtn.Click += async (s, e) =>
            {
                int newInterval = (int)pollingInput.Value;
                if (newInterval != ConfigManager.Config.PollingIntervalSeconds)
                {
                    int previousInterval = ConfigManager.Config.PollingIntervalSeconds;
                    ConfigManager.Config.PollingIntervalSeconds = newInterval;
                    await ConfigManager.SaveAsync();
                    
                    // Source tags the log entry with this form, so interval changes made here can
                    // be told apart in the log.
                    LoggingService.Info("POLLING", "Polling interval updated", new Dictionary<string, object>
                    {
                        ["PreviousInterval"] = previousInterval,
                        ["NewInterval"] = newInterval,
                        ["Source"] = "DeviceManagementForm"
                    });
                    
                    // Show a brief notification
                    _toolTip.Show($"Polling interval set to {newInterval} seconds", 
                        applyPollingBtn, 0, -25, 2000);
                }
            };
            
            // Add global hotkeys checkbox
            _chkGlobalHotkeys = new CheckBox
            {
                Text = "Enable Global Hotkeys",
                Location = new Point(290, 45),
                AutoSize = true,
                Checked = ConfigManager.Config.RegisterGlobalHotkeys
            };
            // Every toggle saves the config at once and shows a message. This handler only stores
            // the setting; the message tells the user a restart is needed for it to take effect.
            _chkGlobalHotkeys.CheckedChanged += async (s, e) =>
            {
                ConfigManager.Config.RegisterGlobalHotkeys = _chkGlobalHotkeys.Checked;
                await ConfigManager.SaveAsync();
                
                // The message text follows the new Checked state, so turning it off and on again
                // shows both messages in turn.
                MessageBox.Show(
                    _chkGlobalHotkeys.Checked 
                        ? "Global hotkeys enabled.\nMultimedia keys will work even when the app is in the background.\n\nRestart the application for changes to take effect."
                        : "Global hotkeys disabled.\nMultimedia keys will only work when the app has focus.\n\nRestart the application for changes to take effect.",
                    "Global Hotkeys",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            };
            _toolTip.SetToolTip(_chkGlobalHotkeys, 
                "When enabled, multimedia keyboard keys (Volume Up/Down, Play/Pause, etc.)\nwill control Devialet devices even when ixteVia is not the active window.");

            // Add all buttons to button panel
            buttonPanel.Controls.Add(_refreshBtn);
            // Controls are placed at absolute Locations and the panel has no layout logic, so
            // resizing the form never moves them.
            buttonPanel.Controls.Add(_unhideBtn);
            buttonPanel.Controls.Add(_renameBtn);
            buttonPanel.Controls.Add(_removeBtn);
            buttonPanel.Controls.Add(_shutdownBtn);
            buttonPanel.Controls.Add(_restartBtn);
            buttonPanel.Controls.Add(_bluetoothBtn);
            buttonPanel.Controls.Add(_openLogBtn);
            buttonPanel.Controls.Add(_openSettingsBtn);
            buttonPanel.Controls.Add(_toggleViewBtn);
            buttonPanel.Controls.Add(changeTrayIconBtn);
            buttonPanel.Controls.Add(_closeBtn);
            buttonPanel.Controls.Add(pollingLabel);
            buttonPanel.Controls.Add(pollingInput);
            buttonPanel.Controls.Add(pollingUnitLabel);
            buttonPanel.Controls.Add(applyPollingBtn);
            buttonPanel.Controls.Add(this._chkGlobalHotkeys);
            
            // Table view panel
            _tableViewPanel = new Panel { Dock = DockStyle.Fill };
            // Both views fill the same container and visibility decides which one is seen.
            // OnToggleView flips the two together.
            _tableViewPanel.Controls.Add(_devicesList);
            
            // Pivoted view (master-detail)
            _pivotView = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 150, // Adjusted to 15% when the pivot view is shown
                Visible = false // Hidden by default
            };
            
            // DisplayMember points at DeviceListItem.DisplayName. SelectionMode.One means
            // pivot-mode actions always act on at most one device.
            _deviceListBox = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                SelectionMode = SelectionMode.One,
                DisplayMember = "DisplayName",
                Font = new Font("Segoe UI", 10),
                BackColor = ThemeManager.CurrentColors.PanelColor,
                ForeColor = ThemeManager.CurrentColors.ForegroundColor
            };
            // Fires for user clicks and also for the programmatic index changes in OnToggleView
            // and UpdateDeviceList, so the details pane follows the selection in every case.
            _deviceListBox.SelectedIndexChanged += OnDeviceListBoxSelectedIndexChanged;
            
            // WordWrap off plus a wide RightMargin keeps each detail on one line. The padded
            // labels written by ShowDeviceDetailsInPivot then stay aligned, and long lines scroll
            // sideways instead of wrapping.
            _deviceDetailsBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = new Font("Consolas", 9),
                BackColor = ThemeManager.CurrentColors.PanelColor,
                ForeColor = ThemeManager.CurrentColors.ForegroundColor,
                BorderStyle = BorderStyle.None,
                WordWrap = false,  // Disable word wrap to allow horizontal scrolling
                ScrollBars = RichTextBoxScrollBars.Both,  // Enable both vertical and horizontal scrollbars
                RightMargin = 5000  // Set a large right margin to prevent wrapping
            };
            
            _pivotView.Panel1.Controls.Add(_deviceListBox);
            _pivotView.Panel2.Controls.Add(_deviceDetailsBox);
            
            // Main container that holds both views
            Panel mainContainer = new Panel { Dock = DockStyle.Fill };
            mainContainer.Controls.Add(_tableViewPanel);
            mainContainer.Controls.Add(_pivotView);
            
            // Add components to form
            Controls.Add(mainContainer);
            // Docking follows the collection in reverse. buttonPanel, added last, docks to the
            // very top; the label docks just below it; mainContainer, added first, fills what
            // remains.
            Controls.Add(_instructionLabel);
            Controls.Add(buttonPanel);
            
            // Both keys map to Close, but ProcessCmdKey sees Enter and Escape first: Enter toggles
            // visibility and Escape calls Close. So the keyboard never reaches the AcceptButton
            // path.
            AcceptButton = _closeBtn;
            CancelButton = _closeBtn;
            
            // Apply theme
            ThemeManager.ApplyThemeToForm(this);
            
            // Subscribe to theme changes after form is created
            ThemeManager.ThemeChanged += OnThemeChanged;
            
            // Subscribe to config changes for device list updates
            ConfigManager.ConfigReloaded += OnConfigReloaded;
            
            // Load devices
            LoadDevicesAsync();
        }
        
        /// <summary>
        /// Raised by ThemeManager, possibly on another thread. Invoke re-enters on the UI thread
        /// and blocks the caller until the update finishes. Any exception is logged as a warning
        /// instead of going back to the event source.
        /// </summary>
        private void OnThemeChanged(ThemeColors colors)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action<ThemeColors>(OnThemeChanged), colors);
                    return;
                }
                
                // Update ListView owner-draw state based on setting and theme
                if (ConfigManager.Config.EnableCustomListViewHeaders && !ConfigManager.Config.UseSystemHeaderColors)
                {
                    // The handlers are removed before being added because += on an event does not
                    // check for duplicates. Without this, each switch back into custom-header mode
                    // could attach another copy and paint every header several times.
                    if (!_devicesList.OwnerDraw)
                    {
                        _devicesList.OwnerDraw = true;
                        // Remove any existing handlers first to prevent duplicates
                        _devicesList.DrawColumnHeader -= OnDrawColumnHeader;
                        _devicesList.DrawItem -= OnDrawItem;
                        _devicesList.DrawSubItem -= OnDrawSubItem;
                        // Add handlers after removing any existing ones
                        _devicesList.DrawColumnHeader += OnDrawColumnHeader;
                        _devicesList.DrawItem += OnDrawItem;
                        _devicesList.DrawSubItem += OnDrawSubItem;
                    }
                    // Forces a repaint so the headers pick up the new theme colors even when
                    // owner-draw was already on.
                    _devicesList.Invalidate();
                }
                else
                {
                    // Turning owner-draw off hands drawing back to Windows. Removing handlers that
                    // were never attached does nothing.
                    _devicesList.OwnerDraw = false;
                    _devicesList.DrawColumnHeader -= OnDrawColumnHeader;
                    _devicesList.DrawItem -= OnDrawItem;
                    _devicesList.DrawSubItem -= OnDrawSubItem;
                }
                
                // Apply theme to form and all controls
                ThemeManager.ApplyThemeToForm(this);
                
                // Handle ListBox items - they need to be refreshed
                if (_deviceListBox != null)
                {
                    // Set after ApplyThemeToForm so these two controls end up with the panel
                    // colors, whatever the general pass assigned them.
                    _deviceListBox.BackColor = ThemeManager.CurrentColors.PanelColor;
                    _deviceListBox.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                }
                
                // Handle RichTextBox
                if (_deviceDetailsBox != null)
                {
                    _deviceDetailsBox.BackColor = ThemeManager.CurrentColors.PanelColor;
                    _deviceDetailsBox.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                }
                
                // Update device list to reflect new theme colors
                UpdateDeviceList();
                
                // Refresh pivot view if it's visible
                if (!_isTableView && _deviceListBox != null)
                {
                    UpdateDeviceList();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Warning("THEME", "Error applying theme to DeviceManagementForm", ex);
            }
        }
        
        /// <summary>
        /// BeginInvoke queues the rebuild on the UI thread without waiting, so the thread raising
        /// ConfigReloaded is not held up. The rebuild re-reads names, hidden flags and favorites
        /// from the reloaded config.
        /// </summary>
        private void OnConfigReloaded(AppConfig newConfig)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action<AppConfig>(OnConfigReloaded), newConfig);
                    return;
                }
                
                LoggingService.Info("DEVICE_MGR", "Configuration reloaded, refreshing device list");
                
                // Refresh the device list to show updated device names
                UpdateDeviceList();
            }
            catch (Exception ex)
            {
                LoggingService.Error("DEVICE_MGR", "Error refreshing device list after config reload", ex);
            }
        }

        /// <summary>
        /// Fetches every IP at once and rebuilds the views once all have finished.
        /// LoadDeviceInfoAsync catches its own exceptions, so WhenAll completes even when devices
        /// fail, and the finally always re-enables the button. Clearing the items first leaves the
        /// table empty while requests are pending.
        /// </summary>
        private async Task LoadDevicesAsync()
        {
            _devicesList.Items.Clear();
            
            // Show loading indicator
            _refreshBtn.Enabled = false;
            // The button is disabled while loading, but the F5 shortcut calls OnRefreshDevice
            // directly and is not blocked by that.
            _refreshBtn.Text = "Loading...";
            
            try
            {
                // Create tasks to collect device info from all devices
                var tasks = _deviceIPs.Select(ip => LoadDeviceInfoAsync(ip)).ToArray();
                // All requests run at the same time. When started from the UI thread, each
                // continuation resumes on it, so the dictionary writes inside LoadDeviceInfoAsync
                // never overlap. With an empty IP list WhenAll completes at once.
                await Task.WhenAll(tasks);
                
                UpdateDeviceList();
            }
            finally
            {
                _refreshBtn.Enabled = true;
                _refreshBtn.Text = "Refresh Info";
            }
        }
        
        /// <summary>
        /// Never throws. A device yields its real response, a placeholder with DeviceId "Unknown"
        /// when the response is null, or one with "Error" when any step throws. Each outcome
        /// replaces the IP's previous entry in _deviceDetails.
        /// </summary>
        private async Task LoadDeviceInfoAsync(string ip)
        {
            try
            {
                // A controller is created for this one request and disposed when the method exits.
                // InitializeAsync must complete before GetDeviceInfoAsync is called.
                using var controller = new DevialetController(ip, DevialetNamespace.Devices);
                await controller.InitializeAsync();
                
                var deviceInfo = await controller.GetDeviceInfoAsync();
                if (deviceInfo != null)
                {
                    // Only successful responses reach the cache below; a failed fetch leaves any
                    // earlier cached entry for the IP untouched.
                    _deviceDetails[ip] = deviceInfo;
                    
                    // Cache the device info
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
                    // MarkDirty is used instead of awaiting SaveAsync, so this method does not
                    // itself wait on a save while several fetches run in parallel.
                    ConfigManager.MarkDirty();
                }
                else
                {
                    // Create basic entry for unreachable devices
                    _deviceDetails[ip] = new DeviceApiResponse
                    {
                        DeviceName = ConfigManager.Config.GetDeviceFriendlyName(ip),
                        IpAddress = ip,
                        IsOnline = false,
                        DeviceId = "Unknown",
                        Model = "Unreachable",
                        Release = new DeviceRelease { Version = "Unknown" }
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. The placeholder below uses the friendly
                // name, so the row still identifies the device.
                LoggingService.LogException(ex, "DEVICE_MGR", "Failed to get device info for " + ip);
                
                // Create basic entry for failed devices
                _deviceDetails[ip] = new DeviceApiResponse
                {
                    DeviceName = ConfigManager.Config.GetDeviceFriendlyName(ip),
                    IpAddress = ip,
                    IsOnline = false,
                    DeviceId = "Error",
                    Model = "Failed to connect",
                    Release = new DeviceRelease { Version = "Unknown" }
                };
            }
        }

        /// <summary>
        /// Rebuilds the table from scratch out of _deviceIPs, config and _deviceDetails, which also
        /// drops the current table selection. Rows are sorted by friendly name, so a rename can
        /// move a row. If the pivot view is showing it is repopulated too, with the same device
        /// reselected when it still exists.
        /// </summary>
        private void UpdateDeviceList()
        {
            // Every row below gets a Font of its own, so the discarded rows' fonts are released.
            var oldFonts = _devicesList.Items.Cast<ListViewItem>().Select(i => i.Font).ToList();
            _devicesList.Items.Clear();
            oldFonts.ForEach(f => f.Dispose());
            
            // The friendly name is looked up once for sorting and again for each row. OrderBy uses
            // the default string comparer.
            foreach (var ip in _deviceIPs.OrderBy(ip => ConfigManager.Config.GetDeviceFriendlyName(ip)))
            {
                var customName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                var isHidden = ConfigManager.Config.HiddenDevices.Contains(ip);
                // GetValueOrDefault yields null for IPs not yet fetched. Every field below then
                // falls back through ?. and ?? to Unknown, N/A or empty text.
                var deviceInfo = _deviceDetails.GetValueOrDefault(ip);
                
                var deviceNameText = customName;
                // Example: a device named Kitchen with a power rating gives "Kitchen (rating)".
                // The status branches further down put their status mark before it.
                if (!string.IsNullOrEmpty(deviceInfo?.PowerRating))
                {
                    deviceNameText += $" ({deviceInfo.PowerRating})";
                }
                
                // Maps a nullable bool to three states: true gives Yes, false gives No, and null
                // or a missing entry gives an empty cell.
                var leaderStatus = deviceInfo?.IsSystemLeader == true ? "Yes" : 
                                 deviceInfo?.IsSystemLeader == false ? "No" : "";
                
                var item = new ListViewItem(new[]
                {
                    deviceNameText,
                    ip,
                    deviceInfo?.Model ?? "Unknown",
                    deviceInfo?.PowerRating ?? "",
                    deviceInfo?.Release?.Version ?? "Unknown",
                    deviceInfo?.Serial ?? "Unknown",
                    deviceInfo?.Role ?? "Unknown",
                    leaderStatus,
                    GetFeaturesText(deviceInfo?.AvailableFeatures) ?? "",
                    IdOrEmpty(deviceInfo?.DeviceId ?? "Unknown"),
                    IdOrEmpty(deviceInfo?.SystemId ?? "N/A"),
                    IdOrEmpty(deviceInfo?.GroupId ?? "N/A")
                })
                {
                    // Tag carries the IP. Every handler that reads the table selection relies on
                    // it being a string and skips rows where it is not.
                    Tag = ip
                };
                
                // The branch order sets precedence. A hidden device shows as hidden even when
                // offline. A device with no details yet counts as online, because only IsOnline ==
                // false selects the offline branch.
                if (isHidden)
                {
                    // Each row gets its own Font. Hidden rows use regular weight and a fixed gray
                    // background chosen by theme: 40,40,40 in dark and 250,250,250 in light.
                    item.ForeColor = ThemeManager.GetThemeAwareColor("hidden");
                    item.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Regular);
                    // Light background for hidden device items
                    if (ThemeManager.CurrentTheme == AppTheme.Dark)
                        item.BackColor = Color.FromArgb(40, 40, 40); // Darker gray
                    else
                        item.BackColor = Color.FromArgb(250, 250, 250); // Very light gray
                    item.SubItems[0].Text = "🚫 " + deviceNameText;
                }
                else if (deviceInfo?.IsOnline == false)
                {
                    item.ForeColor = ThemeManager.GetThemeAwareColor("error");
                    item.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
                    // Offline rows take the theme's error color and a bold font, so they stand out
                    // from online rows in the foreground color.
                    item.SubItems[0].Text = "⚠️ " + deviceNameText;
                }
                else
                {
                    item.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                    item.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
                    item.SubItems[0].Text = "✅ " + deviceNameText;
                }
                
                _devicesList.Items.Add(item);
            }
            
            // Auto-size columns with minimum and maximum widths
            for (int i = 0; i < _devicesList.Columns.Count; i++)
            {
                var column = _devicesList.Columns[i];
                // i < Count - 3 covers indices 0 to 8 of the twelve columns, so Device ID, System
                // ID and Group ID keep the widths given at setup. Every auto-sized column is
                // raised to at least 60 pixels.
                if (i < _devicesList.Columns.Count - 3) // Don't auto-size the ID columns
                {
                    // ColumnContent sizes to the widest cell text and ignores the header text.
                    // Without the 60-pixel floor, a column of short values such as an empty Leader
                    // column would shrink to almost nothing.
                    column.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                    if (column.Width < 60) column.Width = 60; // Minimum width
                }
            }
            
            // Also update the pivot view if it's visible
            if (!_isTableView && _pivotView.Visible)
            {
                // The selected IP is captured before PopulateDeviceListBox clears the ListBox,
                // because clearing discards the selection. Restoring the index raises
                // SelectedIndexChanged, which redraws the details pane.
                var currentSelection = (_deviceListBox.SelectedItem as DeviceListItem)?.IP;
                PopulateDeviceListBox();
                
                // Try to restore selection
                if (!string.IsNullOrEmpty(currentSelection))
                {
                    for (int i = 0; i < _deviceListBox.Items.Count; i++)
                    {
                        if (_deviceListBox.Items[i] is DeviceListItem deviceItem && deviceItem.IP == currentSelection)
                        {
                            _deviceListBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Joins the features with comma and space and caps the result at 100 characters. A
        /// 130-character join becomes its first 97 characters plus three dots, exactly 100. A null
        /// or empty list gives an empty string.
        /// </summary>
        private string GetFeaturesText(List<string>? features)
        {
            if (features == null || features.Count == 0)
                return "";
            
            var featuresText = string.Join(", ", features);
            return featuresText.Length > 100 ? featuresText.Substring(0, 97) + "..." : featuresText;
        }
        
        /// <summary>
        /// Returns the input unchanged and only maps null to an empty string. The Unknown and N/A
        /// values take the same path as real IDs.
        /// </summary>
        private static string IdOrEmpty(string? id)
        {
            if (string.IsNullOrEmpty(id) || id == "Unknown" || id == "N/A")
                return id ?? "";
            
            return id;
        }

        /// <summary>
        /// Uses the same precedence as the row styling in UpdateDeviceList: hidden wins over
        /// offline, and a null response counts as online.
        /// </summary>
        private static string GetStatusText(DeviceApiResponse? deviceInfo, bool isHidden)
        {
            if (isHidden) return "Hidden";
            if (deviceInfo?.IsOnline == false) return "Offline";
            return "Online";
        }


        /// <summary>
        /// HitTest finds the cell under the pointer. The column index comes from the sub-item's
        /// position in its row, which follows column order. One tooltip serves the whole ListView,
        /// so its text is swapped as the pointer moves and cleared with an empty string over blank
        /// areas.
        /// </summary>
        private void OnDeviceListMouseMove(object? sender, MouseEventArgs e)
        {
            var info = _devicesList.HitTest(e.Location);
            if (info.Item != null && info.SubItem != null)
            {
                var columnIndex = info.Item.SubItems.IndexOf(info.SubItem);
                var text = info.SubItem.Text;
                var columnWidth = _devicesList.Columns[columnIndex].Width;
                
                // Check if text is truncated
                using (var g = _devicesList.CreateGraphics())
                {
                    // Text is measured with the list's own font through a Graphics object that is
                    // created on each move and disposed by the using block.
                    var textSize = g.MeasureString(text, _devicesList.Font);
                    // A cell gets a tooltip when its measured text is wider than the column minus
                    // 10 pixels, or when it is in column 7, 8 or 9. Example: text measuring 80 in
                    // an 85-wide column exceeds 75, so the tip shows.
                    if (textSize.Width > columnWidth - 10 || (columnIndex >= 7 && columnIndex <= 9)) // Show for truncated text or columns 7-9
                    {
                        // Only update tooltip if different to avoid flashing
                        if (_toolTip.GetToolTip(_devicesList) != text)
                        {
                            // Setting the text only when it changes avoids restarting the tooltip
                            // on every pixel of movement, which would make it flicker.
                            _toolTip.SetToolTip(_devicesList, text);
                        }
                    }
                    else
                    {
                        _toolTip.SetToolTip(_devicesList, "");
                    }
                }
            }
            else
            {
                _toolTip.SetToolTip(_devicesList, "");
            }
        }

        /// <summary>
        /// Opens details only for exactly one selected row whose IP has an entry in _deviceDetails.
        /// With several rows selected, or before that device's fetch completes, it does nothing.
        /// </summary>
        private void OnDeviceDoubleClick(object? sender, EventArgs e)
        {
            // Only show details for single selection on double-click
            if (_devicesList.SelectedItems.Count == 1 && _devicesList.SelectedItems[0].Tag is string ip && _deviceDetails.TryGetValue(ip, out var deviceInfo))
            {
                ShowDeviceDetails(deviceInfo);
            }
        }

        /// <summary>
        /// Formats every response field into one verbatim multi-line string. Null fields fall back
        /// to Unknown, N/A or None, and LastQueried uses a fixed year-month-day and 24-hour time
        /// pattern.
        /// </summary>
        private void ShowDeviceDetails(DeviceApiResponse deviceInfo)
        {
            // Show all device information in a message box
            var details = $@"Device Details:

Device Name: {deviceInfo.DeviceName}
IP Address: {deviceInfo.IpAddress}
Device ID: {deviceInfo.DeviceId}
Model: {deviceInfo.Model ?? "Unknown"}
Model Family: {deviceInfo.ModelFamily ?? "Unknown"}
Power Rating: {deviceInfo.PowerRating ?? "Unknown"}
Firmware Version: {deviceInfo.Release?.Version ?? "Unknown"}
Firmware Family: {deviceInfo.FirmwareFamily ?? "Unknown"}
Build Type: {deviceInfo.Release?.BuildType ?? "Unknown"}
Canonical Version: {deviceInfo.Release?.CanonicalVersion ?? "Unknown"}
Serial Number: {deviceInfo.Serial ?? "Unknown"}
Role: {deviceInfo.Role ?? "Unknown"}
System ID: {deviceInfo.SystemId ?? "N/A"}
Group ID: {deviceInfo.GroupId ?? "N/A"}
Installation ID: {deviceInfo.InstallationId ?? "N/A"}
Is System Leader: {deviceInfo.IsSystemLeader?.ToString() ?? "Unknown"}
Setup State: {deviceInfo.SetupState ?? "Unknown"}
IP Control Version: {deviceInfo.IpControlVersion ?? "Unknown"}
Available Features: {(deviceInfo.AvailableFeatures != null ? string.Join(", ", deviceInfo.AvailableFeatures) : "None")}
Status: {(deviceInfo.IsOnline ? "Online" : "Offline")}
Last Queried: {deviceInfo.LastQueried:yyyy-MM-dd HH:mm:ss}";

            MessageBox.Show(details, "Device Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// async void because it is an event handler; F5 calls it too. It reads only the table
        /// selection, even when the pivot view is showing. With no rows selected every device is
        /// reloaded; otherwise only the selected ones are, and the other rows keep their earlier
        /// details.
        /// </summary>
        private async void OnRefreshDevice(object? sender, EventArgs e)
        {
            if (_devicesList.SelectedItems.Count == 0)
            {
                // No selection - refresh all
                await LoadDevicesAsync();
            }
            else
            {
                // Refresh selected devices only
                _refreshBtn.Enabled = false;
                _refreshBtn.Text = "Refreshing...";
                
                try
                {
                    // The IPs are copied into a list first because UpdateDeviceList clears the
                    // rows these selections belong to, and the names are still needed for the log
                    // line afterwards.
                    var selectedIPs = _devicesList.SelectedItems.Cast<ListViewItem>()
                        .Where(item => item.Tag is string)
                        .Select(item => (string)item.Tag!)
                        .ToList();
                    
                    var tasks = selectedIPs.Select(ip => LoadDeviceInfoAsync(ip)).ToArray();
                    // As in the full reload, failures become placeholder entries, so WhenAll does
                    // not throw here.
                    await Task.WhenAll(tasks);
                    
                    UpdateDeviceList();
                    
                    var deviceNames = string.Join(", ", selectedIPs.Select(ip => ConfigManager.Config.GetDeviceFriendlyName(ip)));
                    LoggingService.Info("DEVICE_MGR", $"Refreshed device info for: {deviceNames}");
                }
                finally
                {
                    _refreshBtn.Enabled = true;
                    _refreshBtn.Text = "Refresh Info";
                }
            }
        }

        /// <summary>
        /// Flips each selected row on its own. A selection of two hidden devices and one visible
        /// device ends with the two shown and the one hidden. Rows without a string Tag are
        /// skipped. Space and Enter also call this.
        /// </summary>
        private async void OnToggleHidden(object? sender, EventArgs e)
        {
            if (_devicesList.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more devices to toggle visibility.", "No Selection", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var hiddenDevices = new List<string>();
            var shownDevices = new List<string>();

            foreach (ListViewItem selectedItem in _devicesList.SelectedItems)
            {
                if (selectedItem.Tag is string ip)
                {
                    var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                    var isCurrentlyHidden = ConfigManager.Config.HiddenDevices.Contains(ip);

                    // The state is read per row before changing it. Hiding adds the IP straight to
                    // HiddenDevices, the set that UpdateDeviceList and PopulateDeviceListBox test
                    // with Contains.
                    if (isCurrentlyHidden)
                    {
                        // Unhide the device
                        ConfigManager.Config.UnhideDevice(ip);
                        shownDevices.Add(deviceName);
                    }
                    else
                    {
                        // Hide the device
                        ConfigManager.Config.HiddenDevices.Add(ip);
                        hiddenDevices.Add(deviceName);
                    }

                    _configChanged = true;
                }
            }

            // The save and rebuild run once after the loop rather than once per device.
            if (_configChanged)
            {
                await ConfigManager.SaveAsync();
                UpdateDeviceList();
            }
        }

        /// <summary>
        /// Needs exactly one selected table row. A blank answer, or one equal to the current name
        /// after trimming, does nothing. Otherwise the trimmed name is stored and saved, then
        /// written into the row's first cell in place, so the row keeps its position until the next
        /// UpdateDeviceList re-sorts by name.
        /// </summary>
        private async void OnRenameDevice(object? sender, EventArgs e)
        {
            if (_devicesList.SelectedItems.Count != 1)
            {
                MessageBox.Show("Please select exactly one device to rename.", "Invalid Selection", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selectedItem = _devicesList.SelectedItems[0];
            if (selectedItem.Tag is string ip)
            {
                var currentName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                var newName = InputBox.Show("Rename Device", 
                    $"Enter a new name for device '{currentName}':",
                    currentName);

                // Trimming is applied both to the comparison and to the stored value, so entering
                // Kitchen with surrounding spaces when the name is already Kitchen changes
                // nothing.
                if (!string.IsNullOrWhiteSpace(newName) && newName.Trim() != currentName)
                {
                    ConfigManager.Config.SetDeviceFriendlyName(ip, newName.Trim(), false);
                    _configChanged = true;
                    
                    // Force immediate save to ensure hotkeys and other processes get the updated name
                    await ConfigManager.SaveAsync();
                    
                    // Update just this item
                    selectedItem.SubItems[0].Text = newName.Trim();
                    
                    // The dialog appears only after the save has completed, so a later reload
                    // reads the new name.
                    MessageBox.Show($"Device renamed to '{newName.Trim()}'", "Device Renamed", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Copies the first eight cells of each selected row as tab-separated text, one row per
        /// line, so it pastes into spreadsheet columns. A header line is added only when more than
        /// one row is selected. With nothing selected, nothing is copied.
        /// </summary>
        private void CopySelectedToClipboard()
        {
            if (_devicesList.SelectedItems.Count == 0) return;
            
            var clipboardText = new StringBuilder();
            
            // Add header if multiple items selected
            if (_devicesList.SelectedItems.Count > 1)
            {
                clipboardText.AppendLine("Device Name\tIP Address\tModel\tPower\tFirmware\tSerial\tRole\tLeader");
            }
            
            // Copy selected items
            foreach (ListViewItem item in _devicesList.SelectedItems)
            {
                var row = string.Join("\t", new[] 
                {
                    item.SubItems[0].Text,
                    item.SubItems[1].Text,
                    item.SubItems[2].Text,
                    item.SubItems[3].Text,
                    item.SubItems[4].Text,
                    item.SubItems[5].Text,
                    item.SubItems[6].Text,
                    item.SubItems[7].Text
                });
                clipboardText.AppendLine(row);
            }
            
            // Always true once a row was appended, since each AppendLine adds at least a line
            // break.
            if (clipboardText.Length > 0)
            {
                Clipboard.SetText(clipboardText.ToString());
                
                // Show feedback tooltip
                var message = $"Copied {_devicesList.SelectedItems.Count} device(s) to clipboard";
                // Cursor.Position is in screen coordinates. Subtracting the form's Left and Top
                // shifts it into form coordinates, so the message shows near the pointer for 2000
                // ms.
                _toolTip.Show(message, this, 
                    Cursor.Position.X - Left, 
                    Cursor.Position.Y - Top, 
                    2000);
            }
        }
        
        /// <summary>
        /// Selects every table row and focuses the list so the selection is visible.
        /// </summary>
        private void SelectAll()
        {
            foreach (ListViewItem item in _devicesList.Items)
            {
                item.Selected = true;
            }
            _devicesList.Focus();
        }
        
        /// <summary>
        /// Asks for confirmation listing the friendly names. It then deletes each selected IP from
        /// the config's name, favorite, hidden and settings collections and from this form's IP
        /// list and details, and saves once. Delete also calls this, and it reads only the table
        /// selection.
        /// </summary>
        private async void OnRemoveDevice(object? sender, EventArgs e)
        {
            if (_devicesList.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more devices to remove.", "No Selection", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // This list holds friendly names. They are gathered before any
            // removal, while DeviceNames still holds them, and reused in the final confirmation.
            var deviceNames = new List<string>();
            foreach (ListViewItem selectedItem in _devicesList.SelectedItems)
            {
                if (selectedItem.Tag is string ip)
                {
                    var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                    deviceNames.Add(deviceName);
                }
            }

            var deviceList = string.Join(", ", deviceNames);
            var result = MessageBox.Show($"Are you sure you want to permanently remove these devices?\n\n{deviceList}\n\nThis will remove them from all configuration. They can be rediscovered later through network discovery.", 
                "Remove Devices", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            // Anything other than Yes, including closing the dialog, leaves config and lists
            // unchanged.
            if (result == DialogResult.Yes)
            {
                // Remove all selected devices from configuration
                foreach (ListViewItem selectedItem in _devicesList.SelectedItems)
                {
                    if (selectedItem.Tag is string ip)
                    {
                        // The loop walks SelectedItems but removes nothing from the ListView
                        // itself, only from collections, so the enumeration stays valid. The rows
                        // disappear when UpdateDeviceList rebuilds.
                        ConfigManager.Config.DeviceNames.Remove(ip);
                        ConfigManager.Config.FavoriteDevices.Remove(ip);
                        ConfigManager.Config.HiddenDevices.Remove(ip);
                        ConfigManager.Config.DeviceSettings.Remove(ip);
                        _configChanged = true;
                        
                        // Remove from current list
                        _deviceIPs.Remove(ip);
                        _deviceDetails.Remove(ip);
                    }
                }
                
                if (_configChanged)
                {
                    await ConfigManager.SaveAsync();
                    UpdateDeviceList();
                    MessageBox.Show($"Removed devices: {deviceList}", "Devices Removed", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        
        /// <summary>
        /// Collects targets from whichever view is active: every selected row in the table, or the
        /// single ListBox entry in the pivot view. For a pivot entry the name shown is DisplayName
        /// with its star, hidden and warning markers. The intent is logged before the user
        /// confirms. Ctrl+S also calls this.
        /// </summary>
        private async void OnShutdownDevice(object? sender, EventArgs e)
        {
            var selectedDevices = new List<string>();
            var selectedIPs = new List<string>();

            // Get selected items based on current view
            if (_isTableView)
            {
                if (_devicesList.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Please select one or more devices to shutdown.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                foreach (ListViewItem selectedItem in _devicesList.SelectedItems)
                {
                    if (selectedItem.Tag is string ip)
                    {
                        selectedIPs.Add(ip);
                        var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                        selectedDevices.Add(deviceName);
                    }
                }
            }
            else
            {
                if (_deviceListBox.SelectedItem == null)
                {
                    MessageBox.Show("Please select a device to shutdown.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The type check leaves the lists empty if the selected object is not a
                // DeviceListItem; every entry added by PopulateDeviceListBox is one.
                if (_deviceListBox.SelectedItem is DeviceListItem selectedItem)
                {
                    selectedIPs.Add(selectedItem.IP);
                    selectedDevices.Add(selectedItem.DisplayName);
                }
            }

            // Names are joined with a newline and bullet, and the prompt adds the first bullet, so
            // Kitchen and Hall show as two bulleted lines.
            var deviceNamesList = string.Join("\n• ", selectedDevices);
            // Picks singular or plural for the prompt: one target gives device, two or more give
            // devices.
            var deviceText = selectedIPs.Count > 1 ? "devices" : "device";
            
            LoggingService.Info("DEVICE_SHUTDOWN", $"User initiated shutdown for {selectedIPs.Count} device(s)", new Dictionary<string, object>
            {
                ["DeviceCount"] = selectedIPs.Count,
                ["DeviceList"] = string.Join(", ", selectedDevices),
                ["DeviceIPs"] = string.Join(", ", selectedIPs)
            });
            
            var result = MessageBox.Show(
                $"Are you sure you want to shutdown these {deviceText}?\n\n• {deviceNamesList}\n\n" +
                "Note: Devices can only be turned back on by pressing a physical button on each device.", 
                "Shutdown Devices", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            
            if (result == DialogResult.Yes)
            {
                var successCount = 0;
                var failedDevices = new List<string>();

                // Devices are powered off one at a time in selection order. A failure is recorded
                // with its exception message and the loop goes on to the next device.
                foreach (var ip in selectedIPs)
                {
                    try
                    {
                        // One controller per device, disposed when that iteration's try block
                        // ends.
                        using var controller = new DevialetController(ip, ConfigManager.Config.PreferredNamespace);
                        
                        await controller.PowerOffAsync();
                        successCount++;
                        LoggingService.Info("DEVICE_SHUTDOWN", $"Successfully sent shutdown command to {ip}");
                    }
                    catch (Exception ex)
                    {
                        var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                        failedDevices.Add($"{deviceName} ({ip}): {ex.Message}");
                        LoggingService.Error("DEVICE_SHUTDOWN", $"Failed to shutdown device {ip}", ex);
                    }
                }

                // Refresh device info after shutdown commands (they may not be available)
                await LoadDevicesAsync();

                // Show summary result
                if (failedDevices.Count == 0)
                {
                    // The summary waits for the full reload above, so when it appears the table
                    // already shows which devices stopped answering.
                    MessageBox.Show(
                        $"All {successCount} {(successCount > 1 ? "devices" : "device")} have been shut down successfully.\n\n" +
                        "To turn them back on, press a physical button on each device.", 
                        "Shutdown Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // Each failure line comes from the catch above and holds the friendly name,
                    // the IP and the exception message.
                    var failedDeviceList = string.Join("\n", failedDevices);
                    MessageBox.Show(
                        $"Shutdown completed with errors:\n\n" +
                        $"✓ Success: {successCount} {(successCount > 1 ? "devices" : "device")}\n" +
                        $"✗ Failed: {failedDevices.Count} {(failedDevices.Count > 1 ? "devices" : "device")}\n\n" +
                        $"Failed devices:\n{failedDeviceList}", 
                        "Shutdown Partially Complete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Selects targets the same way as shutdown but asks for no confirmation. Each device is
        /// initialized and then asked to start advertising. A false result and an exception both
        /// count as failures, but only an exception adds its message.
        /// </summary>
        private async void OnBluetoothPairing(object? sender, EventArgs e)
        {
            var selectedDevices = new List<string>();
            var selectedIPs = new List<string>();

            // Get selected items based on current view
            if (_isTableView)
            {
                if (_devicesList.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Please select one or more devices to start Bluetooth pairing.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                foreach (ListViewItem selectedItem in _devicesList.SelectedItems)
                {
                    if (selectedItem.Tag is string ip)
                    {
                        selectedIPs.Add(ip);
                        var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                        selectedDevices.Add(deviceName);
                    }
                }
            }
            else
            {
                if (_deviceListBox.SelectedItem == null)
                {
                    MessageBox.Show("Please select a device to start Bluetooth pairing.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (_deviceListBox.SelectedItem is DeviceListItem selectedItem)
                {
                    selectedIPs.Add(selectedItem.IP);
                    selectedDevices.Add(selectedItem.DisplayName);
                }
            }

            var deviceNamesList = string.Join("\n• ", selectedDevices);
            
            LoggingService.Info("BLUETOOTH", $"User initiated Bluetooth pairing for {selectedIPs.Count} device(s)", new Dictionary<string, object>
            {
                ["DeviceCount"] = selectedIPs.Count,
                ["DeviceList"] = string.Join(", ", selectedDevices),
                ["DeviceIPs"] = string.Join(", ", selectedIPs)
            });
            
            // Disable button during operation
            _bluetoothBtn.Enabled = false;
            // The button stays disabled for the whole sequential loop. Ctrl+B calls this handler
            // directly, so the disabled state does not stop the shortcut.
            _bluetoothBtn.Text = "Starting...";
            
            try
            {
                var successCount = 0;
                var failedDevices = new List<string>();

                // Devices are handled one after another, each with its own controller disposed at
                // the end of its iteration.
                foreach (var ip in selectedIPs)
                {
                    try
                    {
                        using var controller = new DevialetController(ip, ConfigManager.Config.PreferredNamespace);
                        
                        await controller.InitializeAsync();
                        
                        // InitializeAsync has completed before this call, and the returned flag,
                        // not an exception, reports a refused request.
                        bool success = await controller.StartBluetoothAdvertisingAsync();
                        
                        if (success)
                        {
                            successCount++;
                            LoggingService.Info("BLUETOOTH", $"Successfully started Bluetooth advertising on {ip}");
                        }
                        else
                        {
                            var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                            failedDevices.Add($"{deviceName} ({ip})");
                            LoggingService.Warning("BLUETOOTH", $"Failed to start Bluetooth advertising on {ip}");
                        }
                    }
                    catch (Exception ex)
                    {
                        var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                        failedDevices.Add($"{deviceName} ({ip}): {ex.Message}");
                        LoggingService.Error("BLUETOOTH", $"Exception starting Bluetooth advertising on {ip}", ex);
                    }
                }

                // Show summary result
                if (failedDevices.Count == 0)
                {
                    // With no failures, successCount equals the number of targets, since every
                    // non-failing device was counted.
                    MessageBox.Show(
                        $"Bluetooth pairing mode activated on all {successCount} selected device(s).\n\n" +
                        "The devices will be discoverable for 1 minute.\n" +
                        "Please use your Bluetooth device to search and pair now.", 
                        "Bluetooth Pairing Active", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    var failedDeviceList = string.Join("\n", failedDevices);
                    MessageBox.Show(
                        $"Bluetooth pairing results:\n\n" +
                        $"✓ Success: {successCount} device(s)\n" +
                        $"✗ Failed: {failedDevices.Count} device(s)\n\n" +
                        $"Failed devices:\n{failedDeviceList}\n\n" +
                        "Successfully activated devices will be discoverable for 1 minute.", 
                        "Bluetooth Pairing Partial Success", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers errors outside the per-device try blocks, such as while
                // building the summary. The finally restores the button either way.
                LoggingService.LogException(ex, "BLUETOOTH", "Critical error during Bluetooth pairing operation");
                MessageBox.Show($"Critical error during Bluetooth pairing: {ex.Message}", "Bluetooth Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enable button
                _bluetoothBtn.Enabled = true;
                _bluetoothBtn.Text = "🎧 Bluetooth";
            }
        }

        /// <summary>
        /// Posts to each device's restart endpoint directly over HTTP rather than through
        /// DevialetController, one device at a time. Any 2xx status counts as success. Other
        /// statuses record the code, and exceptions record their message. Every request and
        /// response is logged with its body. Ctrl+R also calls this.
        /// </summary>
        private async void OnRestartDevice(object? sender, EventArgs e)
        {
            var deviceNames = new List<string>();
            var selectedIPs = new List<string>();

            // Get selected items based on current view
            if (_isTableView)
            {
                if (_devicesList.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Please select one or more devices to restart.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                foreach (ListViewItem selectedItem in _devicesList.SelectedItems)
                {
                    if (selectedItem.Tag is string ip)
                    {
                        selectedIPs.Add(ip);
                        var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                        deviceNames.Add(deviceName);
                    }
                }
            }
            else
            {
                if (_deviceListBox.SelectedItem == null)
                {
                    MessageBox.Show("Please select a device to restart.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (_deviceListBox.SelectedItem is DeviceListItem selectedItem)
                {
                    selectedIPs.Add(selectedItem.IP);
                    deviceNames.Add(selectedItem.DisplayName);
                }
            }

            var deviceNamesList = string.Join("\n• ", deviceNames);
            
            LoggingService.Info("DEVICE_RESTART", $"User initiated restart for {selectedIPs.Count} device(s)", new Dictionary<string, object>
            {
                ["DeviceCount"] = selectedIPs.Count,
                ["DeviceList"] = string.Join(", ", deviceNames),
                ["DeviceIPs"] = string.Join(", ", selectedIPs)
            });
            
            var result = MessageBox.Show($"Are you sure you want to restart these devices?\n\n• {deviceNamesList}\n\nThis will restart the selected devices.", 
                "Restart Devices", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            
            if (result == DialogResult.Yes)
            {
                // Disable restart button
                _restartBtn.Enabled = false;
                _restartBtn.Text = "Restarting...";
                
                // StartOperation and the EndOperation in finally bracket the whole batch under the
                // DeviceRestart name, so the pair stays matched even when the batch throws.
                LoggingService.StartOperation("DeviceRestart");
                
                try
                {
                    var restartedDevices = new List<string>();
                    var failedDevices = new List<string>();

                    foreach (var ip in selectedIPs)
                    {
                        var friendlyName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                        try
                        {
                            LoggingService.Debug("DEVICE_RESTART", $"Sending restart command to {friendlyName}", new Dictionary<string, object>
                            {
                                ["DeviceIP"] = ip,
                                ["DeviceName"] = friendlyName
                            });
                            
                            // Send restart command using HTTP POST
                            var httpClient = HttpClientService.GetClient(ip);
                            // HttpClientService.GetClient supplies a client for the IP. The URL is
                            // plain HTTP to the device's ipcontrol v1 restart path, and the body
                            // is an empty JSON object sent with a UTF-8 JSON content type.
                            var restartUrl = $"http://{ip}/ipcontrol/v1/devices/current/restart";
                            var requestContent = new StringContent("{}", Encoding.UTF8, "application/json");
                            
                            LoggingService.Debug("DEVICE_RESTART", $"POST request to {friendlyName}: {restartUrl}", new Dictionary<string, object>
                            {
                                ["DeviceIP"] = ip,
                                ["DeviceName"] = friendlyName,
                                ["URL"] = restartUrl,
                                ["Method"] = "POST",
                                ["RequestBody"] = "{}"
                            });
                            
                            // A device that does not answer surfaces here as an exception from
                            // PostAsync and is counted as failed by the catch below.
                            var response = await httpClient.PostAsync(restartUrl, requestContent);
                            
                            // Read the response body
                            var responseBody = await response.Content.ReadAsStringAsync();
                            
                            // The body is read for every response, success or not, so it can go
                            // into the logs. A failure while reading it lands in the catch and
                            // marks the device failed.
                            LoggingService.Debug("DEVICE_RESTART", $"POST response from {friendlyName}: {response.StatusCode} - {restartUrl}", new Dictionary<string, object>
                            {
                                ["DeviceIP"] = ip,
                                ["DeviceName"] = friendlyName,
                                ["URL"] = restartUrl,
                                ["StatusCode"] = (int)response.StatusCode,
                                ["ResponseBody"] = responseBody,
                                ["ResponseLength"] = responseBody.Length
                            });
                            
                            // IsSuccessStatusCode is true for codes 200 to 299. A 404 or 500 goes
                            // to the else branch, with the status code in the failure text.
                            if (response.IsSuccessStatusCode)
                            {
                                restartedDevices.Add(friendlyName);
                                LoggingService.Info("DEVICE_RESTART", $"Successfully restarted {friendlyName}", new Dictionary<string, object>
                                {
                                    ["DeviceIP"] = ip,
                                    ["DeviceName"] = friendlyName,
                                    ["StatusCode"] = (int)response.StatusCode,
                                    ["URL"] = restartUrl,
                                    ["ResponseBody"] = responseBody
                                });
                            }
                            else
                            {
                                var errorDetail = $"{friendlyName} (HTTP {response.StatusCode})";
                                failedDevices.Add(errorDetail);
                                
                                LoggingService.Warning("DEVICE_RESTART", $"Failed to restart {friendlyName}", null, new Dictionary<string, object>
                                {
                                    ["DeviceIP"] = ip,
                                    ["DeviceName"] = friendlyName,
                                    ["StatusCode"] = (int)response.StatusCode,
                                    ["ReasonPhrase"] = response.ReasonPhrase ?? "Unknown",
                                    ["URL"] = restartUrl,
                                    ["ResponseBody"] = responseBody
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exception failures carry the message in parentheses, while HTTP
                            // failures carry the status code, so the summary shows which kind each
                            // device hit.
                            var errorDetail = $"{friendlyName} ({ex.Message})";
                            failedDevices.Add(errorDetail);
                            
                            LoggingService.LogException(ex, "DEVICE_RESTART", $"Exception while restarting {friendlyName}", new Dictionary<string, object>
                            {
                                ["DeviceIP"] = ip,
                                ["DeviceName"] = friendlyName,
                                ["ExceptionType"] = ex.GetType().Name
                            });
                        }
                    }

                    // Show results
                    var resultMessage = "";
                    // Each part is appended only when it has entries. Trim removes the trailing
                    // blank lines when there are no failures.
                    if (restartedDevices.Count > 0)
                    {
                        resultMessage += $"Successfully restarted: {string.Join(", ", restartedDevices)}\n\n";
                    }
                    if (failedDevices.Count > 0)
                    {
                        resultMessage += $"Failed to restart: {string.Join(", ", failedDevices)}";
                    }

                    // Success rate example: 2 of 3 devices gives 2 × 100.0 / 3 = 66.666…, shown as
                    // 66.7% by the F1 format.
                    LoggingService.Info("DEVICE_RESTART", "Restart operation completed", new Dictionary<string, object>
                    {
                        ["TotalDevices"] = selectedIPs.Count,
                        ["SuccessfulRestarts"] = restartedDevices.Count,
                        ["FailedRestarts"] = failedDevices.Count,
                        ["SuccessRate"] = $"{(restartedDevices.Count * 100.0 / selectedIPs.Count):F1}%"
                    });

                    // The icon switches to a warning as soon as at least one device failed, even
                    // if others restarted.
                    MessageBox.Show(resultMessage.Trim(), "Restart Results", 
                        MessageBoxButtons.OK, failedDevices.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    LoggingService.LogException(ex, "DEVICE_RESTART", "Critical error during device restart operation", new Dictionary<string, object>
                    {
                        ["DeviceCount"] = selectedIPs.Count,
                        ["SelectedDevices"] = string.Join(", ", deviceNames)
                    });
                    
                    MessageBox.Show($"Critical error during restart operation: {ex.Message}", "Restart Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Re-enable restart button
                    _restartBtn.Enabled = true;
                    _restartBtn.Text = "Restart Device";
                    LoggingService.EndOperation("DeviceRestart");
                }
            }
            else
            {
                // A declined prompt is logged with the device count and nothing is sent.
                LoggingService.Info("DEVICE_RESTART", "User cancelled restart operation", new Dictionary<string, object>
                {
                    ["DeviceCount"] = selectedIPs.Count
                });
            }
        }

        /// <summary>
        /// Unsubscribes from ThemeChanged when closing starts. Dispose repeats this and also
        /// detaches ConfigReloaded; removing the same handler twice does nothing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Unsubscribe from theme changes
            ThemeManager.ThemeChanged -= OnThemeChanged;
            base.OnFormClosing(e);
        }
        
        /// <summary>
        /// Runs before the focused control handles a key, so these shortcuts work from any child
        /// control. Returning true marks the key as handled and the focused control never sees it.
        /// Enter and Space toggle visibility and Delete removes only while a device list has the
        /// focus, so the polling input and the buttons keep them. Escape closes, and every other
        /// key goes to the base implementation.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var onDeviceList = ActiveControl == _devicesList || ActiveControl == _deviceListBox;
            switch (keyData)
            {
                case Keys.Control | Keys.C: // Ctrl+C - Copy to clipboard
                    CopySelectedToClipboard();
                    return true;
                case Keys.F5: // Refresh
                    // The handlers are async void, so this call returns at their first await and
                    // the key counts as handled at once.
                    OnRefreshDevice(null, EventArgs.Empty);
                    return true;
                case Keys.Enter when onDeviceList: // Toggle hide/show for selected
                case Keys.Space when onDeviceList:
                    OnToggleHidden(null, EventArgs.Empty);
                    return true;
                case Keys.F2: // Rename
                    OnRenameDevice(null, EventArgs.Empty);
                    return true;
                case Keys.Delete when onDeviceList: // Remove device
                    OnRemoveDevice(null, EventArgs.Empty);
                    return true;
                case Keys.Control | Keys.A: // Select all
                    // Selects only table rows. In the pivot view this changes the selection of the
                    // hidden table, which the refresh, visibility, rename and remove handlers then
                    // use.
                    foreach (ListViewItem item in _devicesList.Items)
                    {
                        item.Selected = true;
                    }
                    _devicesList.Focus();
                    return true;
                case Keys.Control | Keys.S: // Ctrl+S - Shutdown devices
                    OnShutdownDevice(null, EventArgs.Empty);
                    return true;
                case Keys.Control | Keys.R: // Ctrl+R - Restart devices
                    OnRestartDevice(null, EventArgs.Empty);
                    return true;
                case Keys.Control | Keys.L: // Ctrl+L - Open Log File
                    OnOpenLogFile(null, EventArgs.Empty);
                    return true;
                case Keys.Control | Keys.B: // Ctrl+B - Bluetooth Pairing
                    OnBluetoothPairing(null, EventArgs.Empty);
                    return true;
                case Keys.Escape:
                    Close();
                    return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
        
        /// <summary>
        /// Builds today's log file name in the app data folder the log is written to, as app- followed
        /// by year, month and day joined with hyphens, and opens it with the shell's default
        /// handler for .log files. A missing file shows a message instead. Any failure to start the
        /// handler is logged and reported.
        /// </summary>
        private void OnOpenLogFile(object? sender, EventArgs e)
        {
            try
            {
                var appDataDir = ConfigManager.AppDataDirectory;
                
                var logFile = System.IO.Path.Combine(appDataDir, $"app-{DateTime.Now:yyyy-MM-dd}.log");
                
                // Only today's file is checked; if today has no log yet, the not-found message
                // appears even when older logs exist.
                if (System.IO.File.Exists(logFile))
                {
                    // Open the log file in the default text editor
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = logFile,
                        UseShellExecute = true
                    });
                    LoggingService.Info("DEVICE_MGR", $"Opened log file: {logFile}");
                }
                else
                {
                    MessageBox.Show($"Log file not found: {logFile}", "Log File Not Found", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogException(ex, "DEVICE_MGR", "Failed to open log file");
                MessageBox.Show($"Failed to open log file: {ex.Message}", "Error Opening Log", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the same app data folder that holds the log files in Explorer, or
        /// reports that the folder does not exist. Any error is logged and shown.
        /// </summary>
        private void OnOpenSettingsFolder(object? sender, EventArgs e)
        {
            try
            {
                var appDataDir = ConfigManager.AppDataDirectory;
                
                if (System.IO.Directory.Exists(appDataDir))
                {
                    // Open the settings folder in Windows Explorer
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = appDataDir,
                        UseShellExecute = true
                    });
                    LoggingService.Info("DEVICE_MGR", $"Opened settings folder: {appDataDir}");
                }
                else
                {
                    MessageBox.Show($"Settings folder not found: {appDataDir}", "Settings Folder Not Found", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogException(ex, "DEVICE_MGR", "Failed to open settings folder");
                MessageBox.Show($"Failed to open settings folder: {ex.Message}", "Error Opening Settings Folder", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Shows the icon picker with the current choice preselected. On OK the selection is saved
        /// and logged, with null turned into an empty string meaning the default icon. The using
        /// block disposes the dialog whether or not it was confirmed, and cancelling changes
        /// nothing.
        /// </summary>
        private async void OnChangeTrayIcon(object? sender, EventArgs e)
        {
            try
            {
                var currentIcon = ConfigManager.Config.CustomTrayIcon;
                using (var iconPicker = new IconPickerDialog(currentIcon, ""))
                {
                    if (iconPicker.ShowDialog() == DialogResult.OK)
                    {
                        var newIcon = iconPicker.SelectedIconName ?? "";
                        ConfigManager.Config.CustomTrayIcon = newIcon;
                        await ConfigManager.SaveAsync();
                        
                        LoggingService.Info("TRAY_ICON", "Tray icon changed", new Dictionary<string, object>
                        {
                            ["PreviousIcon"] = currentIcon,
                            ["NewIcon"] = newIcon,
                            ["Source"] = "DeviceManagementForm"
                        });
                        
                        // An empty name is shown to the user as Default, matching how the empty
                        // selection is stored.
                        var iconName = string.IsNullOrEmpty(newIcon) ? "Default" : newIcon;
                        MessageBox.Show($"System tray icon changed to: {iconName}\n\nThe new icon will be applied when the app is minimized to the system tray.", 
                            "Tray Icon Changed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("TRAY_ICON", "Failed to change tray icon", ex);
                MessageBox.Show($"Failed to change tray icon: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Flips the view flag, the two panels' visibility, and the button text and tooltip
        /// together. Entering the pivot view rebuilds the ListBox and selects the first entry,
        /// which fills the details pane through SelectedIndexChanged. Returning to the table leaves
        /// its rows as they were.
        /// </summary>
        private void OnToggleView(object? sender, EventArgs e)
        {
            _isTableView = !_isTableView;
            
            if (_isTableView)
            {
                // Show table view, hide pivot view
                _tableViewPanel.Visible = true;
                _pivotView.Visible = false;
                _toggleViewBtn.Text = "📋 Pivot View";
                _toolTip.SetToolTip(_toggleViewBtn, "Switch to pivoted master-detail view");
            }
            else
            {
                // Hide table view, show pivot view
                _tableViewPanel.Visible = false;
                _pivotView.Visible = true;
                _toggleViewBtn.Text = "📊 Table View";
                _toolTip.SetToolTip(_toggleViewBtn, "Switch to table view");
                
                // Set splitter to 15% width
                var splitterPosition = (int)(this.ClientSize.Width * 0.15);
                // 15 percent of the client width: for example, 1084 pixels gives (int)162.6 = 162.
                // It is set each time the pivot view opens, so any splitter the user dragged is
                // reset.
                _pivotView.SplitterDistance = splitterPosition;
                
                // Populate device list
                PopulateDeviceListBox();
                
                // Select first item if available
                if (_deviceListBox.Items.Count > 0)
                {
                    // With an empty device list nothing is selected and the details pane keeps
                    // whatever it held before.
                    _deviceListBox.SelectedIndex = 0;
                }
            }
        }
        
        /// <summary>
        /// Switches the view to pivot (master-detail) mode.
        /// Can be called by external components to ensure pivot view is active.
        /// </summary>
        public void SwitchToPivotView()
        {
            // Toggles only from the table view, so repeated calls leave the pivot view in place
            // instead of switching back.
            if (_isTableView)
            {
                OnToggleView(null, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// A null selection, as after Clear, fails the type check and leaves the details pane as it
        /// was.
        /// </summary>
        private void OnDeviceListBoxSelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_deviceListBox.SelectedItem is DeviceListItem selectedItem)
            {
                ShowDeviceDetailsInPivot(selectedItem.IP);
            }
        }
        
        /// <summary>
        /// Rebuilds the ListBox in friendly-name order, the same order as the table. Markers stack:
        /// the star prefix is added first, then the hidden prefix in front of it, then a warning
        /// suffix when offline. So a hidden favorite that is offline reads hidden marker, star,
        /// name, warning marker.
        /// </summary>
        private void PopulateDeviceListBox()
        {
            _deviceListBox.Items.Clear();
            
            foreach (var ip in _deviceIPs.OrderBy(ip => ConfigManager.Config.GetDeviceFriendlyName(ip)))
            {
                var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                var isHidden = ConfigManager.Config.HiddenDevices.Contains(ip);
                var isFavorite = ConfigManager.Config.FavoriteDevices.Contains(ip);
                // An IP with no entry in _deviceDetails counts as offline here and gets the
                // warning suffix.
                var isOnline = _deviceDetails.ContainsKey(ip) && _deviceDetails[ip].IsOnline;
                
                var displayName = deviceName;
                
                // Add indicators
                if (isFavorite)
                    displayName = "⭐ " + displayName;
                
                if (isHidden)
                    displayName = "🚫 " + displayName;
                    
                if (!isOnline)
                    displayName += " ⚠️";
                
                // This decorated DisplayName is also the name that shutdown, restart and Bluetooth
                // show and log for a pivot selection.
                _deviceListBox.Items.Add(new DeviceListItem { IP = ip, DisplayName = displayName });
            }
        }
        
        /// <summary>
        /// Writes a plain-text report for one IP, padding labels with spaces so values line up in
        /// the fixed-width Consolas font, then bolds the headings. Favorite and hidden flags come
        /// from config even when no details were fetched; every other field needs an entry in
        /// _deviceDetails.
        /// </summary>
        private void ShowDeviceDetailsInPivot(string ip)
        {
            _deviceDetailsBox.Clear();
            
            var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
            var isHidden = ConfigManager.Config.HiddenDevices.Contains(ip);
            var isFavorite = ConfigManager.Config.FavoriteDevices.Contains(ip);
            
            var details = new StringBuilder();
            // The === wrapper, and heading lines that end in a colon with no double space, are
            // exactly the patterns ApplyDetailsSyntaxHighlighting looks for. Detail lines start
            // with two spaces so they are never bolded.
            details.AppendLine($"=== {deviceName} ===");
            details.AppendLine();
            details.AppendLine($"IP Address:      {ip}");
            details.AppendLine($"Favorite:        {(isFavorite ? "Yes ⭐" : "No")}");
            details.AppendLine($"Hidden:          {(isHidden ? "Yes 🚫" : "No")}");
            details.AppendLine();
            
            // Placeholder entries from failed fetches also pass this check, so an unreachable
            // device shows its Unknown or Error values here rather than the not-available text.
            if (_deviceDetails.TryGetValue(ip, out var deviceInfo))
            {
                details.AppendLine("Device Information:");
                details.AppendLine($"  Model:         {deviceInfo.Model ?? "Unknown"}");
                details.AppendLine($"  Power Rating:  {deviceInfo.PowerRating ?? "Unknown"}");
                details.AppendLine($"  Firmware:      {deviceInfo.Release?.Version ?? "Unknown"}");
                details.AppendLine($"  Serial:        {deviceInfo.Serial ?? "Unknown"}");
                details.AppendLine($"  Role:          {deviceInfo.Role ?? "Unknown"}");
                details.AppendLine($"  Online:        {(deviceInfo.IsOnline ? "Yes ✅" : "No ⚠️")}");
                details.AppendLine();
                
                details.AppendLine("System Information:");
                details.AppendLine($"  System Leader: {deviceInfo.IsSystemLeader?.ToString() ?? "Unknown"}");
                details.AppendLine($"  Setup State:   {deviceInfo.SetupState ?? "Unknown"}");
                details.AppendLine();
                
                details.AppendLine("IDs:");
                details.AppendLine($"  Device ID:     {IdOrNotAvailable(deviceInfo.DeviceId)}");
                details.AppendLine($"  System ID:     {IdOrNotAvailable(deviceInfo.SystemId)}");
                details.AppendLine($"  Group ID:      {IdOrNotAvailable(deviceInfo.GroupId)}");
                
                // Any() on a null list is skipped by ?., and the == true comparison turns that
                // null into false, so the Features section appears only when there is at least one
                // feature.
                if (deviceInfo.AvailableFeatures?.Any() == true)
                {
                    details.AppendLine();
                    details.AppendLine("Available Features:");
                    foreach (var feature in deviceInfo.AvailableFeatures)
                    {
                        details.AppendLine($"  • {feature}");
                    }
                }
            }
            else
            {
                details.AppendLine("Device information not available.");
                details.AppendLine("Click 'Refresh' to load device details.");
            }
            
            // The text is assigned in one step, which clears formatting left from the previous
            // device before highlighting is applied on top.
            _deviceDetailsBox.Text = details.ToString();
            
            // Apply syntax highlighting for section headers
            ApplyDetailsSyntaxHighlighting();
        }
        
        /// <summary>
        /// Walks the lines and tracks each line's starting offset by adding its length plus one for
        /// the break. The +1 relies on the RichTextBox holding each line break as one character.
        /// Example: lines of 12 and 0 characters put the third line at offset 14.
        /// </summary>
        private void ApplyDetailsSyntaxHighlighting()
        {
            var lines = _deviceDetailsBox.Lines;
            var currentPosition = 0;
            
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                
                // Highlight device name header
                if (line.StartsWith("===") && line.EndsWith("==="))
                {
                    // The name line is bold and in the theme's accent color; section headings
                    // further down are bold only.
                    _deviceDetailsBox.Select(currentPosition, line.Length);
                    _deviceDetailsBox.SelectionFont = new Font(_deviceDetailsBox.Font, FontStyle.Bold);
                    _deviceDetailsBox.SelectionColor = ThemeManager.CurrentColors.AccentColor;
                }
                // Highlight section headers
                else if (line.EndsWith(":") && !line.Contains("  "))
                {
                    // Device Information: passes this test because it ends with a colon and has no
                    // double space. A detail line such as the Model line starts with two spaces,
                    // so it is skipped even if it ends with a colon.
                    _deviceDetailsBox.Select(currentPosition, line.Length);
                    _deviceDetailsBox.SelectionFont = new Font(_deviceDetailsBox.Font, FontStyle.Bold);
                }
                
                currentPosition += line.Length + 1; // +1 for newline
            }
            
            // Collapsing the selection to the start removes the highlight from the last styled
            // range and puts the caret at the top of the text.
            _deviceDetailsBox.Select(0, 0);
        }
        
        /// <summary>
        /// Maps null or empty to N/A and returns any other value unchanged, so full IDs appear in
        /// the details pane.
        /// </summary>
        private string IdOrNotAvailable(string? guid)
        {
            if (string.IsNullOrEmpty(guid))
                return "N/A";
            
            return guid;
        }
        
        /// <summary>
        /// Paints a header cell with colors parsed from the config's hex strings for the current
        /// theme. If either string fails to parse, both colors fall back to built-in defaults, so
        /// one custom color is never paired with one default. If UseSystemHeaderColors is set at
        /// draw time, Windows draws the header instead.
        /// </summary>
        private void OnDrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
        {
            if (e.Header == null) return;
            
            // If using system headers, let Windows handle the drawing
            if (ConfigManager.Config.UseSystemHeaderColors)
            {
                e.DrawDefault = true;
                return;
            }
            
            // Use custom header colors
            Color textColor;
            Color backColor;
            
            // The theme is read once per header, so the colors and the border shade chosen below
            // always come from the same theme.
            bool isDark = ThemeManager.CurrentTheme == AppTheme.Dark;
            
            try
            {
                if (isDark)
                {
                    textColor = ColorTranslator.FromHtml(ConfigManager.Config.ListViewHeaderTextColorDark);
                    backColor = ColorTranslator.FromHtml(ConfigManager.Config.ListViewHeaderBackColorDark);
                }
                else
                {
                    textColor = ColorTranslator.FromHtml(ConfigManager.Config.ListViewHeaderTextColorLight);
                    backColor = ColorTranslator.FromHtml(ConfigManager.Config.ListViewHeaderBackColorLight);
                }
            }
            catch
            {
                // Fallback to defaults if config is invalid
                textColor = isDark ? Color.FromArgb(241, 241, 241) : Color.Black;
                backColor = isDark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(240, 240, 240);
            }
            
            // Fill the header background
            using (var backgroundBrush = new SolidBrush(backColor))
            {
                // The background fill covers the whole header cell before the text is drawn, so no
                // system-drawn header shows through.
                e.Graphics!.FillRectangle(backgroundBrush, e.Bounds);
            }
            
            // Draw the header text
            var textFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.Left | 
                            TextFormatFlags.SingleLine;
            
            // The text starts 4 pixels in from the left edge and keeps the full height so
            // VerticalCenter can center it.
            var textBounds = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, 
                                           e.Bounds.Width - 4, e.Bounds.Height);
            
            TextRenderer.DrawText(e.Graphics, e.Header!.Text, 
                                  e.Font ?? _devicesList.Font, textBounds, 
                                  textColor, textFlags);
            
            // Draw subtle border
            using (var borderPen = new Pen(isDark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(200, 200, 200)))
            {
                // Width - 1 and Height - 1 keep the outline inside e.Bounds, because DrawRectangle
                // covers one pixel more than the size it is given.
                e.Graphics!.DrawRectangle(borderPen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
        }
        
        /// <summary>
        /// In the dark theme it paints the row background, then the accent color over selected
        /// rows, then a focus rectangle, and OnDrawSubItem draws the text. In the light theme
        /// Windows draws the whole row.
        /// </summary>
        private void OnDrawItem(object? sender, DrawListViewItemEventArgs e)
        {
            if (e.Item == null) return;
            
            // For dark mode, handle custom drawing
            if (ThemeManager.CurrentTheme == AppTheme.Dark)
            {
                e.DrawDefault = false;
                
                // Fill background with theme color
                using (var backgroundBrush = new SolidBrush(e.Item.BackColor.IsEmpty ? ThemeManager.CurrentColors.PanelColor : e.Item.BackColor))
                {
                    e.Graphics!.FillRectangle(backgroundBrush, e.Bounds);
                }
                
                // Draw selection highlight if selected
                if (e.Item.Selected)
                {
                    // The accent fill is painted over the background, so the hidden-row gray does
                    // not show on selected rows.
                    using (var selectionBrush = new SolidBrush(ThemeManager.CurrentColors.AccentColor))
                    {
                        e.Graphics!.FillRectangle(selectionBrush, e.Bounds);
                    }
                }
                
                // Draw focus rectangle if focused
                if (e.Item.Focused)
                {
                    ControlPaint.DrawFocusRectangle(e.Graphics!, e.Bounds);
                }
            }
            else
            {
                // Let Windows handle light mode
                e.DrawDefault = true;
            }
        }
        
        /// <summary>
        /// Draws each cell's text in the dark theme. Selected rows use white for contrast on the
        /// accent fill; other rows use the item's color, or the theme foreground when it is empty.
        /// EndEllipsis cuts text that does not fit with three dots, the same cells the mouse-move
        /// tooltip then shows in full.
        /// </summary>
        private void OnDrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
        {
            if (e.Item == null || e.SubItem == null) return;
            
            // For dark mode, handle custom text drawing
            if (ThemeManager.CurrentTheme == AppTheme.Dark)
            {
                e.DrawDefault = false;
                
                // Determine text color
                var textColor = e.Item.ForeColor.IsEmpty ? ThemeManager.CurrentColors.ForegroundColor : e.Item.ForeColor;
                if (e.Item.Selected)
                {
                    textColor = Color.White; // High contrast on selected items
                }
                
                // Draw the text with the new color
                var textFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.Left | 
                                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
                
                TextRenderer.DrawText(e.Graphics!, e.SubItem.Text, 
                                      e.Item.Font ?? _devicesList.Font, e.Bounds, 
                                      textColor, textFlags);
            }
            else
            {
                // Let Windows handle light mode
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// ThemeManager and ConfigManager events are static, and a static event keeps every
        /// subscribed form reachable. These unsubscriptions let a closed form be collected and stop
        /// handlers from running against disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribe from theme changes
                ThemeManager.ThemeChanged -= OnThemeChanged;
                
                // Clean up owner-draw event handlers
                _devicesList.DrawColumnHeader -= OnDrawColumnHeader;
                _devicesList.DrawItem -= OnDrawItem;
                _devicesList.DrawSubItem -= OnDrawSubItem;
                
                // Unsubscribe from config changes
                ConfigManager.ConfigReloaded -= OnConfigReloaded;
                
                // The tooltip was created in code and not registered with any components
                // container, so it is disposed here explicitly.
                _toolTip?.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// ListBox entry pairing the IP that actions use with the decorated text that is shown.
        /// ToString returns the text, so the entry still reads correctly wherever DisplayMember is
        /// not applied.
        /// </summary>
        private class DeviceListItem
        {
            public string IP { get; set; } = "";
            public string DisplayName { get; set; } = "";
            
            public override string ToString()
            {
                return DisplayName;
            }
        }
    }
}
