/*
 * Keeps a Windows Forms ListView of saved speakers in step with the app's configuration.
 * LoadSavedDevices is the central path: it clears the rows, enforces a single favourite, filters
 * hidden IPs, checks every visible device over HTTP in parallel, builds one row per device and
 * then hands off to auto-connect and starts the polling timer. Discovery, favourite toggling,
 * hiding, renaming and removal each change ConfigManager.Config, save it, and then call
 * LoadSavedDevices again to rebuild the list. The form passes in callbacks for thread marshalling,
 * status text and device actions, and this class routes every list change through
 * ExecuteOnUIThread. The polling timer only updates the status of existing rows and never rebuilds
 * the list.
 */
using Newtonsoft.Json;
using ixteVia.Models;
using ixteVia.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ixteVia.Services
{
    /// <summary>
    /// High-performance device list management service that handles all device list operations
    /// including polling, status updates, virtualized list view functionality, and user interactions.
    /// </summary>
    public class DeviceListManager : IDisposable
    {
        /// <summary>
        /// Control references come from the form. The timer is created in the constructor and
        /// released in Dispose, after which it is null.
        /// </summary>
        private ListView? _deviceList;
        private ImageList? _starIcons;
        private System.Windows.Forms.Timer? _deviceStatusTimer;
        private ToolTip? _deviceListToolTip;

        /// <summary>
        /// Callbacks supplied by the owning form. The class never touches the form directly, so
        /// thread checks, status text and device actions all go through these delegates.
        /// </summary>
        private readonly Func<bool> _invokeRequired;
        private readonly Action<Action> _beginInvoke;
        private readonly Action<string> _setStatus;
        private readonly Func<string, Task> _addManualDevice;
        private readonly Func<string> _getCurrentIp;
        private readonly Action<bool> _showDeviceManagementForm;
        private readonly Func<string, Task> _connectToDevice;
        private readonly Func<string, Task> _manageDeviceSources;
        private readonly Func<string, Task> _testDeviceConnection;
        private readonly Func<string, Task> _shutdownDevice;
        private readonly Func<string, Task> _restartDevice;
        private readonly Action<string> _openDeviceWebInterface;
        private readonly Action _showDeviceDump;
        /// <summary>
        /// Auto-connect decisions are delegated to this manager once the list has been populated.
        /// </summary>
        private readonly DeviceConnectionManager _connectionManager;

        /// <summary>
        /// Set only by a disposing call, so a second Dispose does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Counts the calls to LoadSavedDevices, so a load that a newer one overtook while it
        /// awaited its status checks adds no rows.
        /// </summary>
        private int _loadGeneration;

        /// <summary>
        /// Bold font of the connected row, made once on the first rebuild that shows a connection
        /// and released in Dispose.
        /// </summary>
        private Font? _connectedFont;

        public DeviceListManager(
            ListView deviceList,
            ImageList starIcons,
            Func<bool> invokeRequired,
            Action<Action> beginInvoke,
            Action<string> setStatus,
            Func<string, Task> addManualDevice,
            Func<string> getCurrentIp,
            Action<bool> showDeviceManagementForm,
            Func<string, Task> connectToDevice,
            Func<string, Task> manageDeviceSources,
            Func<string, Task> testDeviceConnection,
            Func<string, Task> shutdownDevice,
            Func<string, Task> restartDevice,
            Action<string> openDeviceWebInterface,
            Action showDeviceDump,
            DeviceConnectionManager connectionManager)
        {
            // Every dependency is required and a null argument throws at once. This means the
            // delegate fields are never null when they are invoked later.
            _deviceList = deviceList ?? throw new ArgumentNullException(nameof(deviceList));
            _starIcons = starIcons ?? throw new ArgumentNullException(nameof(starIcons));
            _invokeRequired = invokeRequired ?? throw new ArgumentNullException(nameof(invokeRequired));
            _beginInvoke = beginInvoke ?? throw new ArgumentNullException(nameof(beginInvoke));
            _setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
            _addManualDevice = addManualDevice ?? throw new ArgumentNullException(nameof(addManualDevice));
            _getCurrentIp = getCurrentIp ?? throw new ArgumentNullException(nameof(getCurrentIp));
            _showDeviceManagementForm = showDeviceManagementForm ?? throw new ArgumentNullException(nameof(showDeviceManagementForm));
            _connectToDevice = connectToDevice ?? throw new ArgumentNullException(nameof(connectToDevice));
            _manageDeviceSources = manageDeviceSources ?? throw new ArgumentNullException(nameof(manageDeviceSources));
            _testDeviceConnection = testDeviceConnection ?? throw new ArgumentNullException(nameof(testDeviceConnection));
            _shutdownDevice = shutdownDevice ?? throw new ArgumentNullException(nameof(shutdownDevice));
            _restartDevice = restartDevice ?? throw new ArgumentNullException(nameof(restartDevice));
            _openDeviceWebInterface = openDeviceWebInterface ?? throw new ArgumentNullException(nameof(openDeviceWebInterface));
            _showDeviceDump = showDeviceDump ?? throw new ArgumentNullException(nameof(showDeviceDump));
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));

            // The timer is created disabled here, and only LoadSavedDevices starts it, once at
            // least one visible device has been listed.
            InitializeDeviceStatusTimer();
        }

        /// <summary>
        /// Loads and displays all saved devices from the application configuration.
        /// Performs async status checks on each device and updates the UI accordingly.
        /// </summary>
        public async Task LoadSavedDevices()
        {
            // This method is re-entered whenever the list must be rebuilt: after discovery,
            // favourite, hide and rename changes, and from the refresh menu item.
            LoggingService.Info("DEVICE_LIST", "LoadSavedDevices starting");
            _setStatus("Loading saved devices…");
            var generation = ++_loadGeneration;

            // Existing rows are dropped before any awaiting, so the list stays empty until the
            // status checks finish and new rows are added.
            _deviceList?.Items.Clear();

            try
            {
                var savedDevices = ConfigManager.Config.DeviceNames;
                // favs is then passed to row building and auto-connect, so it must already hold at
                // most one entry before those steps run.
                var favs = ConfigManager.Config.FavoriteDevices;

                // FAVORITES CLEANUP: Ensure only one favorite device (defensive programming)
                if (favs.Count > 1)
                {
                    LoggingService.Warning("FAVORITES", $"Found {favs.Count} favorite devices, keeping only the first one");
                    var firstFavorite = favs.FirstOrDefault();
                    ConfigManager.Config.FavoriteDevices.Clear();
                    if (!string.IsNullOrEmpty(firstFavorite))
                        ConfigManager.Config.FavoriteDevices.Add(firstFavorite);

                    // Save the cleaned up list
                    _ = ConfigManager.SaveAsync(); // Fire and forget
                    // The save above is not awaited, so row building continues with the cleaned
                    // list while the write is still in progress.
                    favs = ConfigManager.Config.FavoriteDevices; // Refresh reference
                }

                // Filter out hidden devices for display
                var hiddenDevices = ConfigManager.Config.HiddenDevices.ToHashSet();
                // Hidden IPs are put into a set so that each saved device costs one lookup, and a
                // repeated hidden entry has the same effect as a single one.
                var visibleDevices = savedDevices.Where(kvp => !hiddenDevices.Contains(kvp.Key)).ToList();

                if (visibleDevices.Count == 0)
                {
                    // This distinguishes "everything hidden" from "nothing saved", so the status
                    // text can point the user either to visibility management or to discovery.
                    if (savedDevices.Count > 0)
                    {
                        _setStatus($"All {savedDevices.Count} saved devices are hidden. Right-click to manage visibility.");
                    }
                    else
                    {
                        _setStatus("No saved devices found. Click 🔍 to discover devices on network.");

                        // Show immediate popup when no devices are saved
                        var result = MessageBox.Show(
                            "No saved devices found.\n\n" +
                            "Would you like to discover devices on the network now?",
                            "No Saved Devices",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        // If user chose to discover, start discovery
                        if (result == DialogResult.Yes)
                        {
                            // Discovery ends by calling LoadSavedDevices itself after it saves new
                            // devices, so this call returns at once to avoid building the list
                            // twice.
                            await DiscoverDevices();
                            return; // DiscoverDevices will call LoadSavedDevices again
                        }
                    }

                    // Add a placeholder item to help with context menu discovery
                    AddPlaceholderItem();
                }
                else
                {
                    // Optimized approach: Parallelize device status checks
                    var deviceStatuses = new Dictionary<string, string>();
                    // Select is lazy. The checks start when Task.WhenAll enumerates them and then
                    // run concurrently, so the total wait is about the slowest single check (each
                    // is capped at 3 seconds) rather than their sum.
                    var statusTasks = visibleDevices.Select(async kvp =>
                    {
                        var (ip, _) = kvp;
                        var status = await CheckDeviceStatusAsync(ip);
                        // Continuations of the concurrent checks can finish on different threads,
                        // and Dictionary is not thread-safe, so writes are serialized on the
                        // dictionary itself.
                        lock (deviceStatuses)
                        {
                            deviceStatuses[ip] = status;
                        }
                    });

                    // Wait for all status checks to complete
                    await Task.WhenAll(statusTasks);
                    // A load started meanwhile has cleared the list again and builds it itself;
                    // adding these rows too would list every device twice.
                    if (generation != _loadGeneration) return;

                    // The connected IP is read after all checks finish, so the "Connected" label
                    // matches the connection state at the moment the rows are built.
                    var currentIp = _getCurrentIp();
                    // Rows are added in order of friendly name (the dictionary value), not by IP.
                    foreach (var (ip, name) in visibleDevices.OrderBy(kvp => kvp.Value))
                    {
                        AddDeviceToList(ip, name, favs, deviceStatuses, currentIp);
                    }

                    // For example, 6 saved devices with 2 hidden give "Loaded 4 visible devices (2
                    // hidden)."
                    var hiddenCount = savedDevices.Count - visibleDevices.Count;
                    var statusMsg = hiddenCount > 0
                        ? $"Loaded {visibleDevices.Count} visible devices ({hiddenCount} hidden)."
                        : $"Loaded {visibleDevices.Count} saved devices.";
                    _setStatus(statusMsg);

                    // The order is fixed: rows and status text first, a one-second pause, then
                    // auto-connect with the same visible list and single favourite, and polling
                    // only after that. Start on a timer that is already running leaves it running.
                    await Task.Delay(1000);
                    await CheckAutoConnect(visibleDevices, favs);
                    _deviceStatusTimer?.Start();
                }

                // Spacing and column sizing run in both the empty and the populated branch, but
                // not after the early returns for discovery or an overtaken load, because the
                // list is rebuilt by another load then.
                ExecuteOnUIThread(() =>
                {
                    ApplyDeviceListSpacing();
                    ResizeDeviceListColumns();
                });
            }
            catch (Exception ex)
            {
                // Any failure in loading, status checks or auto-connect ends here as status text
                // only, and the timer is left as it was.
                _setStatus("Error loading devices: " + ex.Message);
            }
        }

        /// <summary>
        /// Discovers Devialet devices on the network using mDNS and network scanning.
        /// Updates the device list with newly discovered devices.
        /// </summary>
        public async Task DiscoverDevices()
        {
            LoggingService.Info("DISCOVERY", "DiscoverDevices method called - starting network discovery");
            _setStatus("Discovering devices on network…");
            try
            {
                LoggingService.Info("DISCOVERY", "Calling DeviceDiscoveryService.DiscoverAsync with 2 second timeout");
                // The discovery result is a list of (ip, name) pairs. A short timeout keeps the
                // user waiting about two seconds when nothing answers.
                var hosts = await DeviceDiscoveryService.DiscoverAsync(TimeSpan.FromSeconds(2)); // Fast 2-second discovery timeout
                LoggingService.Info("DISCOVERY", $"DeviceDiscoveryService returned {hosts.Count} hosts");

                if (hosts.Count == 0)
                {
                    LoggingService.Warning("DISCOVERY", "No devices found during network discovery scan");
                    _setStatus("No devices found via network discovery.");

                    // If the user declines manual entry, the method simply ends, leaving the list
                    // and configuration unchanged.
                    var result = MessageBox.Show(
                        "No Devialet devices found via automatic network discovery.\n\n" +
                        "Would you like to manually enter a device IP address?",
                        "Manual Device Entry",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (result == DialogResult.Yes)
                    {
                        LoggingService.Info("DISCOVERY", "User chose to add device manually");
                        // An empty string is passed because there is no IP to prefill for a manual
                        // entry.
                        await _addManualDevice("");
                        return;
                    }
                }
                else
                {
                    // Found hosts are merged into configuration, which in turn reloads the list.
                    await ProcessDiscoveredDevices(hosts);
                }
            }
            catch (Exception ex)
            {
                _setStatus("Discovery error: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the status of all displayed devices by checking their HTTP response.
        /// </summary>
        public async Task RefreshDeviceStatuses()
        {
            // When the list reference is null the comparison is false and execution continues. In
            // that case no tasks are collected, and WhenAll over an empty list finishes at once.
            if (_deviceList?.Items.Count == 0) return;

            try
            {
                var statusTasks = new List<Task<(string ip, string status)>>();

                if (_deviceList != null)
                {
                    // Any row whose Tag is a string is checked, using the IP stored there by the
                    // row builders.
                    foreach (ListViewItem item in _deviceList.Items)
                    {
                        if (item.Tag is string ip)
                        {
                            // Each check is queued to the thread pool so that collecting tasks
                            // never waits on a network call. Every task carries its IP with it, so
                            // results can be matched back to rows.
                            statusTasks.Add(Task.Run(async () =>
                            {
                                var status = await CheckDeviceStatusAsync(ip);
                                return (ip, status);
                            }));
                        }
                    }
                }

                // WhenAll returns results in the same order as the tasks. Since
                // CheckDeviceStatusAsync turns its own failures into status strings, one
                // unreachable device does not fail the batch.
                var results = await Task.WhenAll(statusTasks);

                // Row text and colour may only be changed on the UI thread, and the awaits above
                // may have resumed elsewhere.
                ExecuteOnUIThread(() =>
                {
                    // Update the list with new statuses
                    UpdateDeviceListStatuses(results);
                });
            }
            catch (Exception ex)
            {
                // Polling failures are only logged, so a failed round leaves the previous statuses
                // showing until the next tick.
                LoggingService.Error("REFRESH", "Failed to refresh device statuses", ex);
            }
        }

        /// <summary>
        /// Adds or removes a device from the favorites list.
        /// </summary>
        /// <param name="deviceIp">The IP address of the device to toggle</param>
        public async Task ToggleDeviceFavorite(string deviceIp)
        {
            try
            {
                var config = ConfigManager.Config;

                // FAVORITES UI FIX: Only one favorite allowed - replace any existing favorite
                if (config.FavoriteDevices.Contains(deviceIp))
                {
                    // Remove from favorites (allow unselecting current favorite)
                    config.FavoriteDevices.Remove(deviceIp);
                    LoggingService.Info("FAVORITES", $"Device {deviceIp} removed from favorites");
                }
                else
                {
                    // Clear all existing favorites and add new one (single favorite only)
                    config.FavoriteDevices.Clear();
                    config.FavoriteDevices.Add(deviceIp);
                    LoggingService.Info("FAVORITES", $"Device {deviceIp} added as favorite (only one allowed)");
                }

                // The configuration is saved before the list is rebuilt, so the star icons are
                // drawn from the stored state.
                await ConfigManager.SaveAsync();
                // This rebuilds the whole list through LoadSavedDevices, which also runs fresh
                // status checks for every device.
                RefreshDeviceListDisplay();
            }
            catch (Exception ex)
            {
                // Failures are reported here instead of being rethrown, because the menu handlers
                // discard this task and would never observe the exception.
                LoggingService.Error("FAVORITES", "Failed to toggle device favorite", ex);
                MessageBox.Show("Failed to update favorite: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Hides a device from the device list.
        /// </summary>
        /// <param name="deviceIp">The IP address of the device to hide</param>
        public async Task HideDevice(string deviceIp)
        {
            try
            {
                var deviceName = ConfigManager.Config.GetDeviceFriendlyName(deviceIp);
                // Starting from Yes means a suppressed confirmation goes straight to hiding.
                var result = DialogResult.Yes; // Default to proceed if confirmation is suppressed

                if (!ConfigManager.Config.SuppressHideDeviceConfirmation)
                {
                    result = MessageBox.Show(
                        $"Hide '{deviceName}' from the device list?\n\n" +
                        "You can show hidden devices from Device Management.",
                        "Hide Device",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                }

                if (result == DialogResult.Yes)
                {
                    // Hiding only adds the IP to the hidden list. The name, favourite and cache
                    // entries stay, so the device can be shown again later.
                    ConfigManager.Config.HiddenDevices.Add(deviceIp);
                    await ConfigManager.SaveAsync();
                    // The reload filters the device out through the hidden set built in
                    // LoadSavedDevices.
                    RefreshDeviceListDisplay();
                    LoggingService.Info("DEVICE_HIDE", $"Device {deviceIp} ({deviceName}) hidden from list");
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("DEVICE_HIDE", "Failed to hide device", ex);
                MessageBox.Show("Failed to hide device: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Renames a device with a user-friendly custom name.
        /// </summary>
        /// <param name="deviceIp">The IP address of the device to rename</param>
        public async Task RenameDevice(string deviceIp)
        {
            try
            {
                var currentName = ConfigManager.Config.GetDeviceFriendlyName(deviceIp);
                // The current friendly name prefills the prompt, so accepting it unchanged stores
                // the same name again, now marked as user-customized.
                var newName = InputBox.Show("Rename Device", "Enter new device name:", currentName);

                // A null result or text that is only spaces leaves the name unchanged, so a device
                // can never be renamed to blank.
                if (!string.IsNullOrEmpty(newName?.Trim()))
                {
                    newName = newName.Trim();
                    // Marking the name as user-customized is what ProcessDiscoveredDevices relies
                    // on to report a conflict instead of overwriting it on a later discovery.
                    ConfigManager.Config.SetDeviceFriendlyName(deviceIp, newName, isUserCustomized: true);
                    await ConfigManager.SaveAsync();
                    RefreshDeviceListDisplay();
                    LoggingService.Info("DEVICE_RENAME", $"Device {deviceIp} renamed to '{newName}'");
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("DEVICE_RENAME", "Failed to rename device", ex);
                MessageBox.Show("Failed to rename device: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Completely removes a device from the configuration.
        /// </summary>
        /// <param name="deviceIp">The IP address of the device to remove</param>
        public async Task RemoveDevice(string deviceIp)
        {
            try
            {
                var deviceName = ConfigManager.Config.GetDeviceFriendlyName(deviceIp);
                // The warning names every kind of state that is cleared, because this action,
                // unlike hiding, cannot be reversed from the list.
                var result = MessageBox.Show(
                    $"Remove '{deviceName}' from all device lists?\n\n" +
                    "This will clear its name, favorite status, and hidden status.",
                    "Remove Device",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // Remove from all collections
                    var config = ConfigManager.Config;
                    // The IP is removed from all five per-device collections, so a later discovery
                    // treats it as a brand-new device with no favourite, hidden flag, settings or
                    // cached info.
                    config.DeviceNames.Remove(deviceIp);
                    config.FavoriteDevices.Remove(deviceIp);
                    config.HiddenDevices.Remove(deviceIp);
                    config.DeviceSettings.Remove(deviceIp);
                    config.DeviceInfoCache.Remove(deviceIp);

                    await ConfigManager.SaveAsync();
                    // Saving may resume off the UI thread, so the rebuild is marshalled there.
                    // RefreshDeviceListDisplay also marshals internally.
                    ExecuteOnUIThread(() => RefreshDeviceListDisplay());
                    LoggingService.Info("DEVICE_REMOVE", $"Device {deviceIp} ({deviceName}) completely removed");
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("DEVICE_REMOVE", "Failed to remove device", ex);
                MessageBox.Show("Failed to remove device: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resizes the device list columns to fit the current available space.
        /// </summary>
        public void ResizeDeviceListColumns()
        {
            // Sizing assumes exactly the four-column layout. Any other column count leaves the
            // widths untouched.
            if (_deviceList == null || _deviceList.Columns.Count != 4) return;

            // Calculate available width by checking if scrollbar is needed
            int scrollBarWidth = _deviceList.Items.Count > 10 ? SystemInformation.VerticalScrollBarWidth : 0;
            // A scrollbar is assumed once there are more than 10 rows, and its width is subtracted
            // so the last column is not clipped.
            int availableWidth = _deviceList.ClientSize.Width - scrollBarWidth;

            // Zero or negative width happens before the control has been laid out, and then the
            // fixed fallback widths are used.
            if (availableWidth > 0)
            {
                // With 4 columns, allocate space proportionally
                int favoritesWidth = 30;        // Fixed width for favorites column
                // The star, status and power columns stay fixed while the name column takes the
                // rest. With 400 pixels available the widths are 30, 180, 90 and 100.
                int statusWidth = 90;          // Fixed width for status column
                int powerRatingWidth = 100;      // Fixed width for power rating column
                int deviceWidth = availableWidth - favoritesWidth - statusWidth - powerRatingWidth; // Remaining space for device

                // Ensure minimum device column width
                if (deviceWidth < 100)
                {
                    // With 250 pixels the name would get 30, so it is raised to 100. That leaves
                    // 120, which is split as status min(90, 60) = 60 and power 60.
                    deviceWidth = 100;
                    // Proportionally reduce other columns if needed
                    int remainingSpace = availableWidth - favoritesWidth - deviceWidth;
                    statusWidth = Math.Min(90, remainingSpace / 2);
                    powerRatingWidth = remainingSpace - statusWidth;

                    // Ensure minimum widths
                    if (powerRatingWidth < 50) powerRatingWidth = 50;
                    // Both columns are floored at 50. At 200 pixels the split gives 35 and 35,
                    // both are raised to 50, and the four widths then total 230.
                    if (statusWidth < 50) statusWidth = 50;
                }

                // The indexes follow the column order assumed by these widths: star, name, status,
                // power rating.
                _deviceList.Columns[0].Width = favoritesWidth;        // Favorites column
                _deviceList.Columns[1].Width = deviceWidth;           // Device name column
                _deviceList.Columns[2].Width = statusWidth;           // Status column
                _deviceList.Columns[3].Width = powerRatingWidth;      // Power Rating column
            }
            else
            {
                // Fallback widths when width calculation isn't possible yet
                _deviceList.Columns[0].Width = 30;        // Favorites
                _deviceList.Columns[1].Width = 190;       // Device name
                _deviceList.Columns[2].Width = 90;        // Status
                _deviceList.Columns[3].Width = 100;       // Power Rating
            }
        }

        /// <summary>
        /// Applies visual spacing to device list items by invalidating and redrawing the display.
        /// </summary>
        public void ApplyDeviceListSpacing()
        {
            // Repainting is skipped until the control has a window handle, and it only applies in
            // Details view.
            if (_deviceList?.IsHandleCreated == true && _deviceList.View == View.Details)
            {
                // Force refresh to apply spacing
                _deviceList.Invalidate();
                // Invalidate only marks the control for repainting, while Update forces that paint
                // to happen now rather than at the next idle moment.
                _deviceList.Update();
            }
        }

        /// <summary>
        /// Refreshes the device list display with current favorites and preferences.
        /// </summary>
        public void RefreshDeviceListDisplay()
        {
            try
            {
                ExecuteOnUIThread(() =>
                {
                    // A hidden list is not reloaded at all, so it keeps its old rows until
                    // something else calls LoadSavedDevices.
                    if (_deviceList?.Visible == true)
                    {
                        // The reload task is discarded, and LoadSavedDevices reports its own
                        // errors through the status text.
                        _ = LoadSavedDevices(); // Fire and forget for UI refresh
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.Warning("DEVICE_LIST", "Error refreshing device list display", ex);
            }
        }

        /// <summary>
        /// Shows a context menu for when right-clicking on empty space in the device list.
        /// </summary>
        /// <param name="location">The location where the context menu should appear</param>
        public void ShowEmptyListContextMenu(Point location)
        {
            // A fresh menu is built on every right-click, so items that depend on configuration,
            // such as the hide-confirmation toggle, always reflect the current settings. Each is
            // released once it has closed and the clicked item's handler has run.
            var contextMenu = new ContextMenuStrip();
            contextMenu.Closed += (_, __) => contextMenu.BeginInvoke(new Action(contextMenu.Dispose));

            // Add discovery options
            var discoverItem = new ToolStripMenuItem("Discover Devices    [F5]", null, async (_, __) => await DiscoverDevices());
            contextMenu.Items.Add(discoverItem);

            var addManualItem = new ToolStripMenuItem("Add Device Manually    [Ctrl+A]", null, async (_, __) => await _addManualDevice(""));
            contextMenu.Items.Add(addManualItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            // Device management options
            var deviceManagerItem = new ToolStripMenuItem("Device Manager [Ctrl+M]", null, (_, __) => _showDeviceManagementForm(false));
            contextMenu.Items.Add(deviceManagerItem);

            // Restore hide confirmation option (only if suppressed)
            if (ConfigManager.Config.SuppressHideDeviceConfirmation)
            {
                // This item appears only while confirmations are suppressed. Turning suppression
                // off and saving means the next menu built will leave the item out.
                contextMenu.Items.Add("Enable Hide Confirmations", null, async (_, __) => {
                    ConfigManager.Config.SuppressHideDeviceConfirmation = false;
                    await ConfigManager.SaveAsync();
                    _setStatus("Hide device confirmations re-enabled");
                });
                contextMenu.Items.Add(new ToolStripSeparator());
            }

            // Refresh
            var refreshItem = new ToolStripMenuItem("Refresh    [F5]", null, async (_, __) => await LoadSavedDevices());
            // Refresh reloads the list from configuration, unlike discovery, which scans the
            // network first.
            contextMenu.Items.Add(refreshItem);

            // Show context menu at the specified location
            if (_deviceList != null)
                contextMenu.Show(_deviceList, location);
        }

        /// <summary>
        /// Shows a context menu for when right-clicking on a device in the device list.
        /// </summary>
        /// <param name="item">The ListView item that was right-clicked</param>
        /// <param name="location">The location where the context menu should appear</param>
        public void ShowDeviceContextMenu(ListViewItem item, Point location)
        {
            var contextMenu = new ContextMenuStrip();
            contextMenu.Closed += (_, __) => contextMenu.BeginInvoke(new Action(contextMenu.Dispose));

            var ip = item.Tag as string;
            // The placeholder row is tagged "placeholder", so it and any untagged row get no
            // device menu.
            if (string.IsNullOrEmpty(ip) || ip == "placeholder")
                return;

            // Connect to device (make it prominent at top)
            var connectItem = new ToolStripMenuItem("Connect to Device [Enter]", null, async (_, __) => await _connectToDevice(ip));
            // Every device action captures the row's IP once, when the menu is built.
            contextMenu.Items.Add(connectItem);

            // Source management
            contextMenu.Items.Add("Source Manager [Ctrl+S]", null, async (_, __) => await _manageDeviceSources(ip));

            // Favorite toggle
            var toggleFavoriteItem = new ToolStripMenuItem("Toggle Favorite [Ctrl+F]", null, (_, __) => _ = ToggleDeviceFavorite(item.Tag?.ToString() ?? ""));
            // This handler reads the tag again when clicked instead of using the captured IP, and
            // falls back to an empty string. The discarded task handles its own errors.
            contextMenu.Items.Add(toggleFavoriteItem);

            // Rename option
            var renameItem = new ToolStripMenuItem("Rename Device [F2]", null, (_, __) => _ = RenameDevice(ip));
            contextMenu.Items.Add(renameItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            // Device web interface
            var webInterfaceItem = new ToolStripMenuItem("Open Web App", null, (_, __) => _openDeviceWebInterface(ip));
            // This is the only item in this menu with a real ShortcutKeys value. The other
            // bracketed keys are label text only.
            webInterfaceItem.ShortcutKeys = Keys.Control | Keys.O;
            contextMenu.Items.Add(webInterfaceItem);

            // Device actions
            var shutdownItem = new ToolStripMenuItem("Shutdown Device", null, async (_, __) => await _shutdownDevice(ip));
            contextMenu.Items.Add(shutdownItem);

            var restartItem = new ToolStripMenuItem("Restart Device", null, async (_, __) => await _restartDevice(ip));
            contextMenu.Items.Add(restartItem);

            // Move device management options to bottom
            var hideItem = new ToolStripMenuItem("Hide Device [Delete]", null, (_, __) => _ = HideDevice(ip));
            // Hide and remove discard their tasks because each of those methods catches and
            // reports its own failures.
            contextMenu.Items.Add(hideItem);

            var removeItem = new ToolStripMenuItem("Remove Device [Shift+Delete]", null, (_, __) => _ = RemoveDevice(ip));
            contextMenu.Items.Add(removeItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            // Add discovery and utility options
            var addItem = new ToolStripMenuItem("Add Device    [Ctrl+A]", null, async (_, __) => await _addManualDevice(""));
            contextMenu.Items.Add(addItem);

            var deviceManagerItem = new ToolStripMenuItem("Device Manager [Ctrl+M]", null, (_, __) => _showDeviceManagementForm(false));
            contextMenu.Items.Add(deviceManagerItem);

            // The same management form is opened in both cases, and the flag chooses the
            // device-information view.
            var deviceInfoItem = new ToolStripMenuItem("Device Information [Ctrl+I]", null, (_, __) => _showDeviceManagementForm(true));
            contextMenu.Items.Add(deviceInfoItem);

            // Show context menu at the specified location
            if (_deviceList != null)
                contextMenu.Show(_deviceList, location);
        }

        // Private methods

        private void InitializeDeviceStatusTimer()
        {
            // The interval is configured in seconds and converted to milliseconds, so 5 gives
            // 5000. The timer is created disabled and only LoadSavedDevices starts it.
            _deviceStatusTimer = new System.Windows.Forms.Timer
            {
                Interval = ConfigManager.Config.PollingIntervalSeconds * 1000,
                Enabled = false
            };
            // The timer ticks on the UI thread. Because the handler awaits, a slow round does not
            // block the UI, but a new tick can start another round before the previous one
            // finishes.
            _deviceStatusTimer.Tick += async (sender, e) =>
            {
                try
                {
                    await RefreshDeviceStatuses();
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("POLLING", "Error during device polling", ex);
                }
            };
        }

        /// <summary>
        /// Merges discovered hosts into the saved names and sorts each host into one of three
        /// outcomes: new, updated, or kept-as-conflict. It saves, reloads the list, then reports
        /// the counts.
        /// </summary>
        private async Task ProcessDiscoveredDevices(List<(string ip, string name)> hosts)
        {
            int newDevicesCount = 0;
            int updatedDevicesCount = 0;
            var nameConflicts = new List<(string ip, string storedName, string discoveredName)>();

            // Hosts are processed in order of discovered name, which fixes the order in which
            // conflicts are listed in the notification.
            foreach (var (ip, name) in hosts.OrderBy(h => h.name))
            {
                if (!ConfigManager.Config.DeviceNames.ContainsKey(ip))
                {
                    // A new device gets its discovered name marked as not user-customized, so
                    // later discoveries may update it.
                    ConfigManager.Config.SetDeviceFriendlyName(ip, name, isUserCustomized: false);
                    newDevicesCount++;
                }
                else
                {
                    // Only devices that are already known reach this point. If the discovered name
                    // equals the stored one, nothing is counted.
                    var (nameChanged, currentName, discoveredName) = ConfigManager.Config.CheckDeviceNameChanged(ip, name);

                    if (nameChanged)
                    {
                        // Whether the rename succeeds depends on the stored name's customization
                        // flag, and a refusal is treated as a conflict.
                        if (ConfigManager.Config.TryUpdateDeviceNameFromDiscovery(ip, name))
                        {
                            updatedDevicesCount++;
                            LoggingService.Info("DISCOVERY", $"Updated device name {ip}: '{currentName}' → '{name}'");
                        }
                        else
                        {
                            nameConflicts.Add((ip, currentName, discoveredName));
                            LoggingService.Info("DISCOVERY", $"Name conflict detected for {ip}: stored='{currentName}', discovered='{name}' (user-customized, keeping stored name)");
                        }
                    }
                }
            }

            // All name changes are saved once, after the loop, and the list is rebuilt only after
            // that save completes.
            await ConfigManager.SaveAsync();
            // This await runs full status checks and auto-connect, so the summary below appears
            // only after the list is ready.
            await LoadSavedDevices();

            var statusParts = new List<string>();
            if (newDevicesCount > 0) statusParts.Add(newDevicesCount + " new");
            if (updatedDevicesCount > 0) statusParts.Add(updatedDevicesCount + " updated");
            if (nameConflicts.Count > 0) statusParts.Add(nameConflicts.Count + " name conflicts");

            // For example, 2 new hosts and 1 conflict with 9 saved devices give "Found 2 new, 1
            // name conflicts devices. Total: 9 devices."
            var statusMessage = statusParts.Count > 0
                ? $"Found {string.Join(", ", statusParts)} devices. Total: {ConfigManager.Config.DeviceNames.Count} devices."
                : $"No changes detected. Total: {ConfigManager.Config.DeviceNames.Count} devices.";

            _setStatus(statusMessage);

            // Show name conflict notification if any conflicts detected
            if (nameConflicts.Count > 0)
            {
                ShowNameConflictNotification(nameConflicts);
            }
        }

        /// <summary>
        /// Builds one row: column 0 is the star image, 1 the display name, 2 the power rating, 3
        /// the status text. Colours and tooltip are derived from the same status value.
        /// </summary>
        private void AddDeviceToList(string ip, string name, List<string> favs,
            Dictionary<string, string> deviceStatuses, string currentIp)
        {
            // Rows are only built when the ListView reference is set.
            if (_deviceList == null) return;

            var isFavorite = favs.Contains(ip);
            // These keys pick the filled or empty star from the image list attached to the
            // control.
            var favoriteIcon = isFavorite ? "filled" : "empty";

            var item = new ListViewItem("", favoriteIcon)
            {
                Tag = ip
            };

            // Check for cached device info and SystemLeader status
            var cachedInfo = ConfigManager.Config.DeviceInfoCache.GetValueOrDefault(ip);
            // A device with no saved name shows its IP instead. For example, "Kitchen" with
            // IsSystemLeader true becomes "🧠 Kitchen".
            string displayName = string.IsNullOrEmpty(name) ? ip : name;

            // Add brain emoji for system leader
            if (cachedInfo != null)
            {
                // Show brain emoji for system leader
                if (cachedInfo.IsSystemLeader == true)
                {
                    displayName = "🧠 " + displayName;
                }
            }

            item.SubItems.Add(displayName);

            // Show device info: Power Rating (3rd column)
            var powerRating = cachedInfo?.PowerRating ?? "";
            // The power rating comes only from the cache, so a device with no cached info shows an
            // empty cell.
            item.SubItems.Add(powerRating);

            // Determine status based on current connection and polling results
            string status;
            // The current connection wins over the poll result. An IP with no entry in the status
            // map, for example one checked by nobody, shows as "Offline".
            if (ip == currentIp)
            {
                status = "Connected";
            }
            else
            {
                status = deviceStatuses.TryGetValue(ip, out var deviceStatus)
                    ? deviceStatus
                    : "Offline";
            }

            // The raw status is kept for colours and the tooltip, while the row shows the display
            // form from AppConstants.
            var statusDisplay = AppConstants.DeviceStatus.GetStatusDisplay(status);
            item.SubItems.Add(statusDisplay);

            // Build enhanced tooltip with cached device information
            var tooltip = new List<string>();
            tooltip.Add($"🌐 IP Address: {ip}");
            // The leader prefix is stripped so the tooltip shows the plain name.
            tooltip.Add($"📱 Device Name: {displayName.Replace("🧠 ", "")}"); // Remove emoji for tooltip

            // Each cached field is listed only when it has a value. An unset LastUpdated is left
            // out.
            if (cachedInfo != null)
            {
                if (!string.IsNullOrEmpty(cachedInfo.Model))
                    tooltip.Add($"🏷️ Model: {cachedInfo.Model}");
                if (!string.IsNullOrEmpty(cachedInfo.Serial))
                    tooltip.Add($"🏷️ Serial: {cachedInfo.Serial}");
                if (!string.IsNullOrEmpty(cachedInfo.FirmwareVersion))
                    tooltip.Add($"💿 Firmware: {cachedInfo.FirmwareVersion}");
                if (!string.IsNullOrEmpty(cachedInfo.PowerRating))
                    tooltip.Add($"🔊 Power Rating: {cachedInfo.PowerRating}");
                if (!string.IsNullOrEmpty(cachedInfo.DeviceId))
                    tooltip.Add($"🔑 Device ID: {cachedInfo.DeviceId}");
                if (!string.IsNullOrEmpty(cachedInfo.SystemId))
                    tooltip.Add($"🏠 System ID: {cachedInfo.SystemId}");
                if (!string.IsNullOrEmpty(cachedInfo.GroupId))
                    tooltip.Add($"👥 Group ID: {cachedInfo.GroupId}");
                if (cachedInfo.IsSystemLeader.HasValue)
                    tooltip.Add($"👑 System Role: {(cachedInfo.IsSystemLeader.Value ? "Leader" : "Member")}");

                // Status and favourite lines are added in both branches, and the favourite line
                // only when cached info exists.
                tooltip.Add($"🔗 Status: {status}");
                if (cachedInfo.LastUpdated != DateTime.MinValue)
                    tooltip.Add($"🕒 Last Updated: {cachedInfo.LastUpdated:yyyy-MM-dd HH:mm:ss}");

                if (favs.Contains(ip))
                    tooltip.Add("⭐ Favorite Device");
            }
            else
            {
                tooltip.Add($"🔗 Status: {status}");
                tooltip.Add("ℹ️ No cached device information available");
            }

            item.ToolTipText = string.Join("\n", tooltip);

            // Set colors based on status
            if (status == "Connected")
            {
                // Connected device gets highlighted in prominent blue
                item.ForeColor = Color.FromArgb(0, 120, 212); // Bright blue for connected device
                // A bold Font is made once from the item's current font, because Font objects
                // cannot be modified in place, and every later rebuild reuses it.
                item.Font = _connectedFont ??= new Font(item.Font, FontStyle.Bold); // Make it bold for additional emphasis

                // Also highlight status column
                item.SubItems[3].ForeColor = Color.FromArgb(0, 120, 212);
            }
            else if (status == "Online")
            {
                // Only an exact "Online" gets the normal text colour. Every other status,
                // including "Timeout" and "API Not Found", is greyed with red.
                item.ForeColor = SystemColors.ControlText;
                item.SubItems[3].ForeColor = Color.FromArgb(16, 124, 16); // Green for online
            }
            else
            {
                item.ForeColor = SystemColors.GrayText;
                item.SubItems[3].ForeColor = Color.FromArgb(209, 52, 56); // Red for offline
            }

            // The row is fully built before being queued, so only the Add itself needs the UI
            // thread.
            ExecuteOnUIThread(() =>
            {
                _deviceList.Items.Add(item);
            });
        }

        private void AddPlaceholderItem()
        {
            if (_deviceList == null) return;

            // The "placeholder" tag is what ShowDeviceContextMenu checks to avoid offering device
            // actions for this row.
            var placeholderItem = new ListViewItem("Right-click here for options...")
            {
                Tag = "placeholder",
                ForeColor = SystemColors.GrayText,
                Font = new Font(_deviceList.Font, FontStyle.Italic),
            };

            // Ensure all subitems have empty text to prevent any visual artifacts
            placeholderItem.SubItems.Add("");
            // Three empty subitems fill the remaining columns, so the row has as many cells as a
            // device row.
            placeholderItem.SubItems.Add("");
            placeholderItem.SubItems.Add("");

            ExecuteOnUIThread(() =>
            {
                _deviceList.Items.Add(placeholderItem);
            });
        }

        /// <summary>
        /// Updates existing rows in place without rebuilding them, so selection and order are kept
        /// between polls.
        /// </summary>
        private void UpdateDeviceListStatuses(IEnumerable<(string ip, string status)> statuses)
        {
            if (_deviceList == null) return;

            // ToDictionary throws if two rows carry the same tag, and that exception ends in the
            // caller's log.
            var statusDict = statuses.ToDictionary(s => s.ip, s => s.status);

            foreach (ListViewItem item in _deviceList.Items)
            {
                // Rows with no result for their IP keep their previous text and colour.
                if (item.Tag is string ip && statusDict.TryGetValue(ip, out string? newStatus))
                {
                    // The count check guards against rows built with fewer cells before indexing.
                    if (item.SubItems.Count > 3)
                    {
                        item.SubItems[3].Text = newStatus;
                        // Unlike row building, polling uses a plain grey for every non-"Online"
                        // status and leaves cell colours untouched.
                        item.ForeColor = newStatus == "Online" ? SystemColors.ControlText : Color.Gray;
                    }
                }
            }
        }

        /// <summary>
        /// Maps one HTTP probe to a status string: 2xx gives "Online", 404 gives "API Not Found",
        /// other codes give "Error (code)", cancellation gives "Timeout", a request failure gives
        /// "Offline", and anything else gives "Error". It never throws.
        /// </summary>
        private async Task<string> CheckDeviceStatusAsync(string ip)
        {
            try
            {
                var client = HttpClientService.GetClient(ip);
                // The 3-second token bounds each probe. When it fires, the request surfaces as
                // TaskCanceledException and maps to "Timeout".
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(AppConstants.UI.API_TIMEOUT_SECONDS));
                // Plain HTTP on the device's current-device endpoint is the only probe, so a
                // device counts as online only if that path answers with success.
                var res = await client.GetAsync($"http://{ip}/ipcontrol/v1/devices/current", cts.Token);

                LoggingService.Debug("STATUS_CHECK", $"Device {ip} status check response",
                    new Dictionary<string, object>
                    {
                        ["StatusCode"] = (int)res.StatusCode,
                        ["IsSuccess"] = res.IsSuccessStatusCode,
                        ["ReasonPhrase"] = res.ReasonPhrase ?? "Unknown"
                    });

                if (res.IsSuccessStatusCode)
                {
                    // Update cached device info while we have successful response
                    try
                    {
                        // A successful response body is parsed to refresh the cache as a side
                        // effect. Parse errors are swallowed so they cannot change the status.
                        var responseContent = await res.Content.ReadAsStringAsync();
                        var deviceResponse = JsonConvert.DeserializeObject<DeviceApiResponse>(responseContent);
                        if (deviceResponse != null)
                        {
                            // The entry is replaced with a new object holding every field the
                            // response gives, so the power rating and system leader mark stay. It
                            // is changed in memory only and written whenever configuration is
                            // next saved.
                            ConfigManager.Config.DeviceInfoCache[ip] = new DeviceInfoCache
                            {
                                DeviceId = deviceResponse.DeviceId,
                                SystemId = deviceResponse.SystemId,
                                GroupId = deviceResponse.GroupId,
                                Model = deviceResponse.Model,
                                Serial = deviceResponse.Serial,
                                FirmwareVersion = deviceResponse.Release?.Version,
                                PowerRating = deviceResponse.PowerRating,
                                IsSystemLeader = deviceResponse.IsSystemLeader,
                                LastUpdated = DateTime.UtcNow
                            };
                        }
                    }
                    catch
                    {
                        // Don't fail the status check if caching fails
                    }

                    return "Online"; // Successfully connected to IPControl API
                }
                else if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return "API Not Found"; // IP exists but no IPControl API
                }
                else
                {
                    // Don't treat server errors as offline - device is still reachable
                    return $"Error ({(int)res.StatusCode})";
                }
            }
            catch (TaskCanceledException)
            {
                return "Timeout"; // Device exists but slow to respond
            }
            catch (HttpRequestException)
            {
                // A connection failure, such as a refused connection or an unreachable host, is
                // the only case reported as "Offline".
                return "Offline"; // Actually cannot reach device
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged at debug level only, and the caller just sees
                // "Error".
                LoggingService.Debug("STATUS_CHECK", $"Device {ip} status check failed: {ex.Message}");
                return "Error";
            }
        }

        private async Task CheckAutoConnect(List<KeyValuePair<string, string>> visibleDevices, List<string> favoriteDevices)
        {
            // The same visible list and single favourite used to build the rows are passed on, so
            // auto-connect only considers devices the user can see.
            await _connectionManager.CheckAutoConnectAsync(visibleDevices, favoriteDevices);
        }

        private void ShowNameConflictNotification(List<(string ip, string storedName, string discoveredName)> nameConflicts)
        {
            var message = "Device name conflicts detected:\n\n";

            // At most five conflicts are listed. With 7 conflicts, five lines are shown followed
            // by "...and 2 more conflicts."
            foreach (var (ip, storedName, discoveredName) in nameConflicts.Take(5)) // Show max 5 conflicts
            {
                message += $"• {ip}: '{storedName}' (kept) vs '{discoveredName}' (discovered)\n";
            }

            if (nameConflicts.Count > 5)
            {
                message += $"\n...and {nameConflicts.Count - 5} more conflicts.";
            }

            // The closing text states the rule kept during discovery: names marked as
            // user-customized are never overwritten.
            message += "\n\nCustomized device names are preserved. Use Device Manager to rename devices.";

            MessageBox.Show(message, "Device Name Conflicts", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Lets the class be called from any thread. On the UI thread the action runs immediately.
        /// Otherwise it is queued through the form and runs later, and the caller does not wait for
        /// it.
        /// </summary>
        private void ExecuteOnUIThread(Action action)
        {
            if (_invokeRequired())
            {
                _beginInvoke(action);
            }
            else
            {
                action();
            }
        }

        // IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            // No finalizer is shown, so this call only follows the standard dispose pattern.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Managed cleanup happens only on the disposing path and only once. A call with
            // disposing false leaves the flag unset.
            if (!_disposed && disposing)
            {
                // The timer is stopped before disposal so no further polling rounds start, and
                // nulling it makes the "?." calls in LoadSavedDevices do nothing afterwards.
                _deviceStatusTimer?.Stop();
                _deviceStatusTimer?.Dispose();
                _deviceStatusTimer = null;

                // The tooltip is disposed only if it was ever assigned.
                _deviceListToolTip?.Dispose();
                _deviceListToolTip = null;
                _connectedFont?.Dispose();

                _disposed = true;
            }
        }
    }
}
