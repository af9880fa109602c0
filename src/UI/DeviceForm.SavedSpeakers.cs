/*
 * Loads the saved speakers from ConfigManager.Config into _deviceList and shows speaker details on
 * request. LoadSavedDevices clears the list, trims the favourites to one and unhides a speaker if
 * all are hidden, saving the config after each change. It then probes every visible speaker in
 * parallel, first by ping and then by an API call. Once all probes finish, it adds one row per
 * speaker, sorted by name, with a favourite icon, a status icon, colours and a tooltip built from
 * the cached speaker info. After about three seconds it tries auto-connect and starts the status
 * timer. ShowDeviceInfo reads _ctrl and shows that speaker's details in a message box.
 */
using ixteVia.Models;
using ixteVia.Services;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace ixteVia.UI;

public partial class DeviceForm : Form
{
    private async Task LoadSavedDevices()
    {
        SetStatus("Loading saved devices…");
        var generation = ++_loadGeneration;

        // Clear only our owned list (no pruning during refresh)
        if (InvokeRequired)
            await Task.Run(() => BeginInvoke(new Action(() => _deviceList.Items.Clear())));
        else
            _deviceList.Items.Clear();

        try
        {
            var savedDevices = ConfigManager.Config.DeviceNames;
            var favoriteDevices = ConfigManager.Config.FavoriteDevices;
            var hiddenDevices = ConfigManager.Config.HiddenDevices.ToHashSet();

            // Validate that only one device is marked as favorite and auto-fix if needed
            if (favoriteDevices.Count > 1)
            {
                // The favourites are trimmed to their first entry: [A, B, C] becomes [A]. The
                // config is changed in place so later reads see a single favourite.
                LoggingService.Warning("FAVORITES", $"Found {favoriteDevices.Count} favorite devices, keeping only the first one");
                
                // Keep only the first favorite device
                var firstFavorite = favoriteDevices.FirstOrDefault();
                
                // Clear all favorites
                ConfigManager.Config.FavoriteDevices.Clear();
                
                // Re-add only the first favorite if it exists
                if (!string.IsNullOrEmpty(firstFavorite))
                {
                    // firstFavorite was read before Clear, which is why it survives the clear.
                    ConfigManager.Config.FavoriteDevices.Add(firstFavorite);
                }
                
                // Save the cleaned configuration
                _ = ConfigManager.SaveAsync();
                
                // Update local reference
                favoriteDevices = ConfigManager.Config.FavoriteDevices;
            }

            // Show only non-hidden devices
            var visibleDevices = savedDevices.Where(kvp => !hiddenDevices.Contains(kvp.Key)).ToList();

            // savedDevices maps speaker ID to display name. Hidden IDs that are no longer saved
            // still count in the hidden total logged here.
            LoggingService.Debug("UI", $"LoadSavedDevices: Found {savedDevices.Count} saved devices, {hiddenDevices.Count} hidden, {visibleDevices.Count} visible");

            // Log each device's status
            foreach (var device in savedDevices)
            {
                var isHidden = hiddenDevices.Contains(device.Key);
                var isFavorite = favoriteDevices.Contains(device.Key);
                LoggingService.Debug("UI", $"Device {device.Key} ({device.Value}): Hidden={isHidden}, Favorite={isFavorite}");
            }

            // If no devices are visible but we have saved devices, automatically unhide one
            if (visibleDevices.Count == 0 && savedDevices.Count > 0)
            {
                // Prefer to unhide a favorite device, otherwise unhide the first one alphabetically
                var deviceToUnhide = favoriteDevices.FirstOrDefault(id => savedDevices.ContainsKey(id)) ??
                                   savedDevices.Keys.OrderBy(id => savedDevices[id]).FirstOrDefault();

                // A favourite that is still saved is unhidden first. Otherwise the saved ID whose
                // display name sorts first is used: with {a: "Kitchen", b: "Bath"} all hidden and
                // no favourite, b is unhidden.
                LoggingService.Info("UI", $"No devices visible, attempting to auto-show device: {deviceToUnhide}");

                // Guards against an empty ID. If the guard fails, visibleDevices stays empty and
                // the placeholder branch below runs.
                if (!string.IsNullOrEmpty(deviceToUnhide))
                {
                    // Unhide the selected device
                    ConfigManager.Config.HiddenDevices.Remove(deviceToUnhide);
                    // Awaited, unlike the favourites save above, so the unhide is stored before
                    // the list is built.
                    await ConfigManager.SaveAsync();
                    
                    // Update local state
                    hiddenDevices.Remove(deviceToUnhide);

                    // Recalculate visible devices
                    visibleDevices = savedDevices.Where(kvp => !hiddenDevices.Contains(kvp.Key)).ToList();

                    // deviceToUnhide came from savedDevices' keys or was checked against them, so
                    // this lookup finds a name.
                    var deviceName = savedDevices[deviceToUnhide];
                    SetStatus($"Automatically showing '{deviceName}' - at least one device must be visible");
                    LoggingService.Info("UI", $"Auto-unhid device '{deviceName}' ({deviceToUnhide}). Now {visibleDevices.Count} devices visible");
                }
            }

            // Final check: if no devices are visible, show placeholder
            if (visibleDevices.Count == 0)
            {
                // Because of the unhide step, this is reached only when no speakers are saved or
                // the chosen ID was empty.
                SetStatus("No saved devices found. Click 🔍 to discover devices on network.");
                
                // Auto-open discovery dialog
                var result = MessageBox.Show(
                    "No saved devices found.\n\nWould you like to discover devices on the network now?",
                    "No Saved Devices",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                
                // Yes hands over to discovery and returns, so the layout calls at the end of the
                // try block are skipped on this path.
                if (result == DialogResult.Yes)
                {
                    // Open discovery immediately
                    await DiscoverDevices();
                    return;
                }
                else
                {
                    // The placeholder row keeps the list from showing empty when the user declines
                    // discovery.
                    AddPlaceholderItem();
                }
            }
            else
            {
                // Get device info for all visible devices to show in table
                const int timeout = 1000;
                // Filled by the probes below. An ID with no entry is later read as Offline.
                var deviceStatuses = new Dictionary<string, string>();
                // Select is lazy: the probes start when Task.WhenAll enumerates them, and they all
                // run at once.
                var statusTasks = visibleDevices.Select(async kvp =>
                {
                    var deviceId = kvp.Key;
                    try
                    {
                        // First check physical connectivity with ping
                        var hostname = LabelFormattingService.MaybeSanitizeHost($"{deviceId}.local");
                        // The hostname is the ID plus ".local", passed through MaybeSanitizeHost,
                        // and the ping waits up to 1000 ms.
                        var pingReply = await PingAsync(hostname, timeout);
                        
                        // Matches both a null reply and any status other than Success, so the API
                        // call is attempted only for a speaker that answered the ping.
                        if (pingReply is not { Status: IPStatus.Success })
                        {
                            // Ping failed - device is offline
                            deviceStatuses[deviceId] = "Offline";
                            return;
                        }
                        
                        // Ping succeeded, now check API
                        var ctrl = new DevialetController(deviceId);
                        // The returned info is discarded; the speaker counts as Online only if
                        // this call does not throw.
                        await ctrl.GetDeviceInfoAsync();
                        deviceStatuses[deviceId] = "Online";
                    }
                    catch
                    {
                        // Any failure in hostname building, ping or the API call marks the speaker
                        // Offline instead of stopping the load.
                        deviceStatuses[deviceId] = "Offline";
                    }
                });
                // Rows are built only after every probe has finished, so each row reads a final
                // status.
                await Task.WhenAll(statusTasks);
                // A load started meanwhile has cleared the list again and builds it itself;
                // adding these rows too would list every device twice.
                if (generation != _loadGeneration) return;
                
                // Add items to the list view in natural order (by display name)
                foreach (var (id, name) in visibleDevices.OrderBy(kvp => kvp.Value))
                {
                    // An empty name falls back to the ID.
                    var displayName = string.IsNullOrEmpty(name) ? id : name; // Fallback to ID if no friendly name
                    // The cache is null for a speaker never queried, so the leader marker and the
                    // tooltip details below are then skipped.
                    var cache = ConfigManager.Config.DeviceInfoCache.GetValueOrDefault(id);

                    if (cache?.IsSystemLeader == true)
                        displayName = $"🧠 {displayName}";

                    // The currently connected speaker shows as Connected whatever its probe
                    // returned.
                    var status = id == _currentIp
                        ? "Connected"
                        : deviceStatuses.TryGetValue(id, out var stat) ? stat : "Offline";
                    var statusText = AppConstants.DeviceStatus.GetStatusDisplay(status);

                    // The first column has no text. Its image key, "filled" or "empty", marks the
                    // favourite, and Tag keeps the ID for later handlers.
                    var item = new ListViewItem("", favoriteDevices.Contains(id) ? "filled" : "empty")
                    {
                        Tag = id
                    };

                    // Column order is favourite icon, name, status icon, which is why SubItems[1]
                    // and SubItems[2] below are the name and the status.
                    item.SubItems.Add(displayName);
                    
                    // Use simple status icons
                    var statusIcon = AppConstants.DeviceStatus.GetStatusIcon(status);
                    item.SubItems.Add(statusIcon);

                    // Set tooltip on ListViewItem to show device details on hover
                    var tooltipText = $"IP Address: {id}\nStatus: {statusText}";
                    
                    // Add device info if available from cache
                    if (cache != null)
                    {
                        // Only non-empty cached fields are appended. A cache with just Model and
                        // Serial gives the IP and status lines plus "Model:" and "Serial:" lines.
                        if (!string.IsNullOrEmpty(cache.Model))
                            tooltipText += $"\nModel: {cache.Model}";
                        if (!string.IsNullOrEmpty(cache.PowerRating))
                            tooltipText += $"\nPower: {cache.PowerRating}";
                        if (!string.IsNullOrEmpty(cache.FirmwareVersion))
                            tooltipText += $"\nFirmware: {cache.FirmwareVersion}";
                        if (!string.IsNullOrEmpty(cache.Serial))
                            tooltipText += $"\nSerial: {cache.Serial}";
                        
                        // Add role indicator
                        if (cache.IsSystemLeader == true)
                        {
                            // IsSystemLeader is a nullable flag: true and false each add a Role
                            // line, while null adds none.
                            tooltipText += "\nRole: 🧠 System Leader";
                        }
                        else if (cache.IsSystemLeader == false)
                        {
                            tooltipText += "\nRole: System Member";
                        }
                    }
                    
                    item.ToolTipText = tooltipText;

                    // Color coding and text formatting based on status
                    if (status == "Connected")
                    {
                        // The bold font is built from the item's current font, so only its style
                        // changes.
                        item.ForeColor = ThemeManager.CurrentColors.AccentColor;
                        item.Font = new Font(item.Font, FontStyle.Bold);
                        // Also color sub-items for better visibility
                        item.SubItems[1].ForeColor = ThemeManager.CurrentColors.AccentColor;
                        item.SubItems[2].ForeColor = ThemeManager.CurrentColors.AccentColor;
                    }
                    else if (status == "Online")
                    {
                        // Online rows keep the normal text colour and use the success colour for
                        // the status icon only.
                        item.ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                        item.SubItems[1].ForeColor = ThemeManager.CurrentColors.ForegroundColor;
                        item.SubItems[2].ForeColor = ThemeManager.CurrentColors.SuccessColor;
                    }
                    else // Offline
                    {
                        // Offline covers every other status, including speakers without a probe
                        // result.
                        item.ForeColor = ThemeManager.CurrentColors.MutedColor; // Muted color for offline devices
                        item.SubItems[1].ForeColor = ThemeManager.CurrentColors.MutedColor;
                        item.SubItems[2].ForeColor = ThemeManager.CurrentColors.ErrorColor;
                    }

                    // Add item to list
                    if (InvokeRequired)
                        BeginInvoke(new Action(() => _deviceList.Items.Add(item)));
                    else
                        _deviceList.Items.Add(item);
                }

                // With 5 saved and 3 visible speakers, this gives "Loaded 3 visible devices (2
                // hidden).".
                var hiddenCount = savedDevices.Count - visibleDevices.Count;
                var statusMsg = hiddenCount > 0
                    ? $"Loaded {visibleDevices.Count} visible devices ({hiddenCount} hidden)."
                    : $"Loaded {visibleDevices.Count} saved devices.";
                SetStatus(statusMsg);

                // attempt auto-connect a moment after login screen is painted
                await Task.Delay(3000);
                // Runs after the three-second delay, with the visible speakers and favourites. The
                // status timer starts only after the auto-connect attempt returns, and does
                // nothing if it is null.
                await CheckAutoConnect(visibleDevices, favoriteDevices);
                _deviceStatusTimer?.Start();
            }

            // Make sure everything is correctly measured, laid out, and painted
            if (InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    // Spacing, column widths and discovery height are recalculated after the rows
                    // are added, so the layout reflects the final contents.
                    ApplyDeviceListSpacing();
                    ResizeDeviceListColumns();
                    EnsureMinimumDiscoveryHeight();
                }));
            else
            {
                ApplyDeviceListSpacing();
                ResizeDeviceListColumns();
                EnsureMinimumDiscoveryHeight();
            }
        }
        catch (Exception ex)
        {
            // Errors are reported only in the status text; the list keeps whatever was added
            // before the failure.
            SetStatus($"Error loading devices: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows model, serial, firmware, role and device ID of the speaker behind _ctrl, fetched fresh
    /// from the speaker rather than from the cache.
    /// </summary>
    private async Task ShowDeviceInfo()
    {
        // With no controller there is no connected speaker, so nothing is shown.
        if (_ctrl == null)
            return;

        try
        {
            var device = await _ctrl.GetDeviceInfoAsync();

            // A null response or a missing field is shown as "Unknown", or "N/A" for the role,
            // instead of failing.
            var model = device?.Model ?? "Unknown";
            var serial = device?.Serial ?? "Unknown";
            // The firmware version is nested under Release, so a null Release also gives
            // "Unknown".
            var firmware = device?.Release?.Version ?? "Unknown";
            var role = device?.Role ?? "N/A";
            var deviceId = device?.DeviceId ?? "Unknown";

            MessageBox.Show($"Model: {model}\n" +
                            $"Serial: {serial}\n" +
                            $"Firmware: {firmware}\n" +
                            $"Role: {role}\n" +
                            $"Device ID: {deviceId}",
                            "Device Information",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Failures from the call are shown in an error dialog and do not propagate to the
            // caller.
            MessageBox.Show($"Failed to get device info: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
