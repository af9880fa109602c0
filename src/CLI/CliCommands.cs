/*
 * Reads one already-split console command and runs it against the connected speaker, using the
 * CliMode instance for the controller, the current address and the namespace, and ConfigManager
 * for saved names and favourites. ProcessCommand maps each alias to a private handler. Most device
 * actions go through ExecuteDeviceCommand, which checks the connection and turns exceptions into a
 * printed message and a log entry. Two lists cached between commands link the steps: a discovery
 * run fills the device list that 'connect <index>' and the device map read, and 'sources' fills
 * the source list that 'source <index>' reads. So a listing command must run before its
 * index-based follow-up.
 */
using ixteVia.Models;
using ixteVia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ixteVia.CLI;

/// <summary>
/// Holds no device connection of its own; every device call reaches the speaker through the CliMode
/// passed in, so this class and the CLI loop share one connection.
/// </summary>
public class CliCommands
{
    /// <summary>
    /// Owner of the connection state: IsConnected, Controller, CurrentDeviceIp and CurrentNamespace
    /// are all read from it, and Disconnect and ConnectToDevice are called on it.
    /// </summary>
    private readonly CliMode _cli;
    /// <summary>
    /// Filled only by ListSources. PlaySource treats a number as an index into it, so after
    /// 'sources' shows "[2] Radio", 'source 2' picks that same entry without fetching again.
    /// Dropped by connect and disconnect, so it always belongs to the speaker now connected.
    /// </summary>
    private List<Source>? _lastFetchedSources;
    /// <summary>
    /// Filled by DiscoverDevices in the order the devices were printed, so 'connect 1' means the
    /// second line of the last scan. It is set to null when a scan finds nothing, and
    /// DumpAllDevices' own scan leaves it alone.
    /// </summary>
    private List<(string ip, string modelName)>? _lastDiscoveredDevices;

    /// <summary>
    /// Keeps a reference to the CLI rather than copying its state, so connects and disconnects made
    /// through it show up in every later command.
    /// </summary>
    public CliCommands(CliMode cli)
    {
        _cli = cli;
    }

    /// <summary>
    /// Dispatches on the command word with an exact, case-sensitive match, so several aliases share
    /// one handler. Any words after it arrive in args. Unknown words print a hint and never throw;
    /// handlers that need a connection check it themselves.
    /// </summary>
    public async Task ProcessCommand(string command, string[] args)
    {
        switch (command)
        {
            case "help":
            case "?":
            case "h":
                PrintHelp();
                break;

            case "alias":
            case "a":
                PrintAliases();
                break;

            case "version":
            case "ver":
                ShowVersion();
                break;

            case "scan":
            case "find":
            case "discover":
                await DiscoverDevices();
                break;

            case "connect":
            case "c":
                // Connect needs at least one word after the command; with none it prints usage and
                // returns without touching the current connection.
                if (args.Length < 1)
                {
                    Console.WriteLine("sala>=> Usage: connect <IP address, index, or device name>");
                    break;
                }
                _lastFetchedSources = null;
                // A saved name such as "Living Room" arrives as two args, and joining them with
                // single spaces rebuilds it for the name lookup below.
                string target = string.Join(" ", args).Trim('"'); // Join in case name has spaces
                
                // Check if target is an index number
                if (int.TryParse(target, out int index))
                {
                    // A whole number always counts as an index, so an all-digit device name can
                    // never be reached by name. The index form also needs a 'discover' to have run
                    // first.
                    if (_lastDiscoveredDevices == null || _lastDiscoveredDevices.Count == 0)
                    {
                        Console.WriteLine("sala>=> No devices discovered. Run 'discover' first.");
                        break;
                    }
                    
                    // Negative numbers parse as ints too, so this bound check rejects "-1". With
                    // three devices the valid range printed is 0 to 2.
                    if (index < 0 || index >= _lastDiscoveredDevices.Count)
                    {
                        Console.WriteLine($"sala>=> Invalid index. Choose between 0 and {_lastDiscoveredDevices.Count - 1}");
                        break;
                    }
                    
                    // Each cached entry is an (ip, modelName) pair, and only the address is passed
                    // on to the connect call.
                    var selectedDevice = _lastDiscoveredDevices[index];
                    Console.WriteLine($"sala>=> Connecting to device [{index}] at {selectedDevice.ip}...");
                    await _cli.ConnectToDevice(selectedDevice.ip);
                    break;
                }
                // Check if target looks like an IP
                else if (target.Contains('.'))
                {
                    // Anything that contains a dot and is not a whole number is sent as an address
                    // unchecked, so a typo such as "192.168.1" still reaches ConnectToDevice.
                    await _cli.ConnectToDevice(target);
                    break;
                }
                else
                {
                    // Try to find device by friendly name
                    string? foundIp = null;
                    
                    // First check discovered devices
                    if (_lastDiscoveredDevices != null)
                    {
                        // The name search looks at the latest scan first and matches either the
                        // saved friendly name or the model name the speaker reported. Case is
                        // ignored, and the first hit in scan order wins.
                        foreach (var device in _lastDiscoveredDevices)
                        {
                            // Looked up per device each time, so a name set by 'rename' takes
                            // effect here without a new scan.
                            string friendlyName = ConfigManager.Config.GetDeviceFriendlyName(device.ip);
                            if (friendlyName.Equals(target, StringComparison.OrdinalIgnoreCase) ||
                                device.modelName.Equals(target, StringComparison.OrdinalIgnoreCase))
                            {
                                foundIp = device.ip;
                                break;
                            }
                        }
                    }
                    
                    // Then check saved device names
                    if (foundIp == null)
                    {
                        // Fallback for speakers not in the latest scan. DeviceNames maps address
                        // to saved name, so the key that matches becomes the address to connect
                        // to.
                        foreach (var kvp in ConfigManager.Config.DeviceNames)
                        {
                            if (kvp.Value.Equals(target, StringComparison.OrdinalIgnoreCase))
                            {
                                foundIp = kvp.Key;
                                break;
                            }
                        }
                    }
                    
                    // When neither source matched, nothing is connected and the current connection
                    // stays as it is.
                    if (foundIp != null)
                    {
                        Console.WriteLine($"sala>=> Connecting to '{target}' at {foundIp}...");
                        await _cli.ConnectToDevice(foundIp);
                    }
                    else
                    {
                        Console.WriteLine($"sala>=> Device '{target}' not found. Use 'discover' to find devices.");
                    }
                }
                break;

            case "disconnect":
            case "dc":
                _lastFetchedSources = null;
                _cli.Disconnect();
                break;

            case "status":
            case "s":
                await ShowStatus();
                break;

            case "play":
            case "p":
                await ExecuteDeviceCommand(async () =>
                {
                    await _cli.Controller!.PlayAsync();
                    Console.WriteLine("sala>=> Play command sent");
                });
                break;

            case "stop":
            case "pause":
            case "x":
                await ExecuteDeviceCommand(async () =>
                {
                    await _cli.Controller!.PauseAsync();
                    Console.WriteLine("sala>=> Pause command sent");
                });
                break;

            case "next":
            case "skip":
            case "n":
                await ExecuteDeviceCommand(async () =>
                {
                    await _cli.Controller!.NextTrackAsync();
                    Console.WriteLine("sala>=> Next track command sent");
                });
                break;

            case "prev":
            case "previous":
            case "b":
                await ExecuteDeviceCommand(async () =>
                {
                    await _cli.Controller!.PreviousTrackAsync();
                    Console.WriteLine("sala>=> Previous track command sent");
                });
                break;

            case "vol":
            case "volume":
            case "v":
                // With no argument the current volume is shown. Only args[0] is read, and a number
                // outside 0–100 still reaches SetVolume, which rejects it there.
                if (args.Length < 1)
                {
                    await ShowVolume();
                }
                else if (int.TryParse(args[0], out int vol))
                {
                    await SetVolume(vol);
                }
                else
                {
                    Console.WriteLine("sala>=> Invalid volume level. Use 0-100");
                }
                break;

            case "volup":
            case "vu":
            case "+":
                await VolumeUp();
                break;

            case "voldown":
            case "vd":
            case "-":
                await VolumeDown();
                break;

            case "mute":
            case "m":
                await ToggleMute();
                break;

            case "sources":
            case "src":
            case "ls":
                await ListSources();
                break;

            case "playsource":
            case "ps":
            case "source":
                if (args.Length < 1)
                {
                    Console.WriteLine("sala>=> Usage: source <index|name|id>");
                    break;
                }
                // Joined like connect so that multi-word source names match as typed.
                await PlaySource(string.Join(" ", args));
                break;

            case "devices":
            case "d":
                ShowDeviceMap();
                break;

            case "name":
            case "rename":
                if (args.Length < 1)
                {
                    Console.WriteLine("sala>=> Usage: rename <new name>");
                    break;
                }
                await RenameDevice(string.Join(" ", args));
                break;

            case "star":
            case "fav":
            case "favorite":
                await ToggleFavorite();
                break;

            case "ns":
            case "namespace":
                // Without an argument the namespace is only shown; with one, SetNamespace parses
                // args[0] and ignores any further words.
                if (args.Length < 1)
                {
                    ShowNamespace();
                }
                else
                {
                    SetNamespace(args[0]);
                }
                break;

            case "night":
            case "nm":
            case "nightmode":
                await ToggleNightMode();
                break;

            case "bt":
            case "bluetooth":
                await ActivateBluetooth();
                break;

            case "clear":
            case "cls":
                Console.Clear();
                break;

            case "cfg":
            case "config":
                OpenConfigFile();
                break;

            case "logs":
            case "log":
                ShowLogs();
                break;

            case "dump":
            case "interrogate":
                await DumpDeviceInfo();
                break;

            case "test":
            case "testendpoints":
                if (args.Length < 1)
                {
                    Console.WriteLine("sala>=> Usage: test <IP address>");
                    break;
                }
                await TestEndpoints(args[0]);
                break;

            default:
                Console.WriteLine($"sala>=> Unrecognized command: {command}");
                Console.WriteLine("sala>=> Type 'help' for available commands");
                break;
        }
    }

    /// <summary>
    /// Shared guard for device commands. It prints a hint and skips the action when there is no
    /// connection. Because the action only runs when IsConnected is true, the lambdas can use the
    /// null-forgiving operator on Controller. Any exception is shown as its message and logged
    /// under "CLI" instead of ending the CLI loop.
    /// </summary>
    private async Task ExecuteDeviceCommand(Func<Task> action)
    {
        if (!_cli.IsConnected)
        {
            Console.WriteLine("sala>=> Not connected to any device. Use 'connect <IP>' first.");
            return;
        }

        // Catching Exception here means a timeout or an HTTP error from one command leaves the
        // session usable for the next one.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"sala>=> Command failed: {ex.Message}");
            LoggingService.Error("CLI", "Device command failed", ex);
        }
    }

    /// <summary>
    /// Prints the grouped command reference; keep it in step with the case labels in ProcessCommand
    /// when adding commands.
    /// </summary>
    private void PrintHelp()
    {
        Console.WriteLine();
        Console.WriteLine("=== ixteVia CLI Commands ===");
        Console.WriteLine();
        Console.WriteLine("Discovery & Connection:");
        Console.WriteLine("  discover, scan      - Find Phantom devices on network");
        Console.WriteLine("  connect <arg>       - Connect by IP, index, or device name");
        Console.WriteLine("  disconnect          - Disconnect from current device");
        Console.WriteLine("  status              - Show current device status");
        Console.WriteLine();
        Console.WriteLine("Playback Control:");
        Console.WriteLine("  play                - Start playback");
        Console.WriteLine("  pause, stop         - Pause playback");
        Console.WriteLine("  next, skip          - Next track");
        Console.WriteLine("  prev, previous      - Previous track");
        Console.WriteLine();
        Console.WriteLine("Volume Control:");
        Console.WriteLine("  volume [0-100]      - Show or set volume");
        Console.WriteLine("  volup, +            - Increase volume");
        Console.WriteLine("  voldown, -          - Decrease volume");
        Console.WriteLine("  mute                - Toggle mute");
        Console.WriteLine();
        Console.WriteLine("Source Management:");
        Console.WriteLine("  sources             - List available sources");
        Console.WriteLine("  source <arg>        - Play source by index, name, or ID");
        Console.WriteLine();
        Console.WriteLine("Device Management:");
        Console.WriteLine("  devices             - Show device map");
        Console.WriteLine("  rename <name>       - Rename current device");
        Console.WriteLine("  favorite            - Toggle favorite status");
        Console.WriteLine();
        Console.WriteLine("Advanced Features:");
        Console.WriteLine("  namespace [d/s/g]   - Show/set namespace (devices/systems/groups)");
        Console.WriteLine("");
        Console.WriteLine("  nightmode           - Toggle night mode");
        Console.WriteLine("  bluetooth           - Activate Bluetooth pairing");
        Console.WriteLine();
        Console.WriteLine("System Commands:");
        Console.WriteLine("  clear               - Clear screen");
        Console.WriteLine("  config              - Open configuration file");
        Console.WriteLine("  log                 - Show recent log entries");
        Console.WriteLine("  dump                - Dump all device information");
        Console.WriteLine("  test <IP>           - Test device endpoints");
        Console.WriteLine("  version             - Show version information");
        Console.WriteLine("  help                - Show this help");
        Console.WriteLine("  alias               - Show command aliases");
        Console.WriteLine("  exit, quit          - Exit CLI mode");
        Console.WriteLine();
    }

    /// <summary>
    /// Prints the short aliases and sample arguments that ProcessCommand accepts.
    /// </summary>
    private void PrintAliases()
    {
        Console.WriteLine();
        Console.WriteLine("=== Command Aliases & Examples ===");
        Console.WriteLine();
        Console.WriteLine("Aliases:");
        Console.WriteLine("  h, ?          = help");
        Console.WriteLine("  c             = connect");
        Console.WriteLine("  dc            = disconnect");
        Console.WriteLine("  s             = status");
        Console.WriteLine("  p             = play");
        Console.WriteLine("  x             = pause/stop");
        Console.WriteLine("  n             = next");
        Console.WriteLine("  b             = previous (back)");
        Console.WriteLine("  v             = volume");
        Console.WriteLine("  vu, +         = volup");
        Console.WriteLine("  vd, -         = voldown");
        Console.WriteLine("  m             = mute");
        Console.WriteLine("  src, ls       = sources");
        Console.WriteLine("  ps            = playsource");
        Console.WriteLine("  d             = devices");
        Console.WriteLine("  ns            = namespace");
        Console.WriteLine("");
        Console.WriteLine("  nm            = nightmode");
        Console.WriteLine("  bt            = bluetooth");
        Console.WriteLine("  cfg           = config");
        Console.WriteLine("  q             = quit/exit");
        Console.WriteLine();
        Console.WriteLine("Examples:");
        Console.WriteLine("  connect 2                    - Connect to device [2]");
        Console.WriteLine("  connect 192.168.1.100        - Connect by IP");
        Console.WriteLine("  connect \"Gold Phantom-Left\"  - Connect by name");
        Console.WriteLine("  source 1                     - Play source [1]");
        Console.WriteLine("  source Spotify               - Play source by name");
        Console.WriteLine("  volume 50                    - Set volume to 50%");
        Console.WriteLine();
    }

    /// <summary>
    /// Prints fixed build text plus the runtime and OS versions read from Environment when the
    /// command runs.
    /// </summary>
    private void ShowVersion()
    {
        Console.WriteLine();
        Console.WriteLine($"ixteVia CLI Mode");
        Console.WriteLine("Version: 1.0.0.813 Build 813");
        Console.WriteLine("Release: RC");
        Console.WriteLine("Build Date: 2025-08-13");
        Console.WriteLine($".NET Runtime: {Environment.Version}");
        Console.WriteLine($"OS: {Environment.OSVersion}");
        Console.WriteLine();
    }

    /// <summary>
    /// Runs one discovery pass, caches its results for index and name connects, and prints them.
    /// Failures are shown and logged, and they leave the previous cache as it was.
    /// </summary>
    private async Task DiscoverDevices()
    {
        Console.WriteLine("sala>=> Scanning for Phantom devices...");
        
        try
        {
            // Discovery waits a fixed five seconds, so this command blocks the prompt for about
            // that long even on a busy network.
            var devices = await DeviceDiscoveryService.DiscoverAsync(TimeSpan.FromSeconds(5));
            
            if (devices.Count == 0)
            {
                Console.WriteLine("sala>=> No devices found");
                // Clearing the cache when nothing is found stops 'connect 0' from picking a
                // speaker out of an older scan.
                _lastDiscoveredDevices = null;
                return;
            }

            // Store discovered devices for connect by index
            _lastDiscoveredDevices = devices.Select(d => (d.ip, d.modelName)).ToList();

            Console.WriteLine($"sala>=> Found {devices.Count} device(s):");
            Console.WriteLine();
            
            // The printed index counts up in the same order as the cached list, so the number
            // shown next to each speaker is the one 'connect <index>' expects.
            int index = 0;
            foreach (var device in devices)
            {
                string friendlyName = ConfigManager.Config.GetDeviceFriendlyName(device.ip);
                // A trailing " *" marks addresses found in the saved favourites.
                string favorite = ConfigManager.Config.FavoriteDevices.Contains(device.ip) ? " *" : "";
                Console.WriteLine($"  [{index}] {friendlyName,-20} {device.ip,-15} {device.modelName}{favorite}");
                index++;
            }
            
            Console.WriteLine();
            Console.WriteLine("sala>=> Use 'connect <IP>' or 'connect <index>' to connect");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"sala>=> Discovery failed: {ex.Message}");
            LoggingService.Error("CLI", "Device discovery failed", ex);
        }
    }

    /// <summary>
    /// Shows state, volume, mute, source, track details and namespace for the connected speaker.
    /// The status call and the volume call are separate requests.
    /// </summary>
    private async Task ShowStatus()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var status = await _cli.Controller!.GetStatusAsync();
            if (status == null)
            {
                Console.WriteLine("sala>=> Failed to get device status");
                return;
            }

            // Labels the header with the saved friendly name for the current address.
            string deviceName = ConfigManager.Config.GetDeviceFriendlyName(_cli.CurrentDeviceIp!);
            
            Console.WriteLine();
            Console.WriteLine($"=== {deviceName} Status ===");
            Console.WriteLine($"State: {status.PlayingState ?? "Unknown"}");
            
            // Volume is a separate property, not in system status
            var volume = await _cli.Controller.GetVolumeAsync();
            Console.WriteLine($"Volume: {volume}%");
            
            // Mute counts as on only when the reported state is exactly "muted"; null or any other
            // value shows as "No".
            Console.WriteLine($"Muted: {(status.MuteState == "muted" ? "Yes" : "No")}");
            
            if (!string.IsNullOrEmpty(status.Source?.Type ?? "None"))
                Console.WriteLine($"Source: {status.Source?.Type ?? "None"}");
            
            // The track block is printed only when a title is present; artist and album are then
            // printed one by one, each only when it is set.
            if (!string.IsNullOrEmpty(status.Metadata?.Title))
            {
                Console.WriteLine($"Playing: {status.Metadata?.Title}");
                if (!string.IsNullOrEmpty(status.Metadata?.Artist))
                    Console.WriteLine($"Artist: {status.Metadata?.Artist}");
                if (!string.IsNullOrEmpty(status.Metadata?.Album))
                    Console.WriteLine($"Album: {status.Metadata?.Album}");
            }
            
            // Don't show IP address since device is already identified by name
            Console.WriteLine($"Namespace: {_cli.CurrentNamespace}");
            Console.WriteLine();
        });
    }

    /// <summary>
    /// Prints the volume with a "(Muted)" suffix. When the status request returns null, nothing is
    /// printed at all, not even the volume.
    /// </summary>
    private async Task ShowVolume()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var status = await _cli.Controller!.GetStatusAsync();
            if (status != null)
            {
                var volume = await _cli.Controller.GetVolumeAsync();
                Console.WriteLine($"sala>=> Volume: {volume}% {(status.MuteState == "muted" ? "(Muted)" : "")}");
            }
        });
    }

    /// <summary>
    /// The range check runs before the connection check, so 'volume 150' is rejected even when
    /// nothing is connected.
    /// </summary>
    private async Task SetVolume(int level)
    {
        if (level < 0 || level > 100)
        {
            Console.WriteLine("sala>=> Volume must be between 0 and 100");
            return;
        }

        await ExecuteDeviceCommand(async () =>
        {
            await _cli.Controller!.SetVolumeAsync(level);
            Console.WriteLine($"sala>=> Volume set to {level}%");
        });
    }

    /// <summary>
    /// Raises the volume by the configured step. The volume is read fresh each time rather than
    /// cached, and the status is only checked for null.
    /// </summary>
    private async Task VolumeUp()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var status = await _cli.Controller!.GetStatusAsync();
            if (status != null)
            {
                var currentVolume = await _cli.Controller.GetVolumeAsync();
                // Clamped at the top: with a current volume of 95 and a step of 10, Math.Min gives
                // 100, not 105.
                int newVolume = Math.Min(100, currentVolume + ConfigManager.Config.VolumeStepSize);
                await _cli.Controller.SetVolumeAsync(newVolume);
                Console.WriteLine($"sala>=> Volume: {newVolume}%");
            }
        });
    }

    /// <summary>
    /// Lowers the volume by the configured step, read the same way as VolumeUp.
    /// </summary>
    private async Task VolumeDown()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var status = await _cli.Controller!.GetStatusAsync();
            if (status != null)
            {
                var currentVolume = await _cli.Controller.GetVolumeAsync();
                // Clamped at the bottom: with a current volume of 3 and a step of 5, Math.Max
                // gives 0 rather than -2.
                int newVolume = Math.Max(0, currentVolume - ConfigManager.Config.VolumeStepSize);
                await _cli.Controller.SetVolumeAsync(newVolume);
                Console.WriteLine($"sala>=> Volume: {newVolume}%");
            }
        });
    }

    /// <summary>
    /// Picks mute or unmute from the current status, so the command always flips the state. If the
    /// status can't be read, nothing is sent and nothing is printed.
    /// </summary>
    private async Task ToggleMute()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var status = await _cli.Controller!.GetStatusAsync();
            if (status != null)
            {
                // Any mute state other than exactly "muted" counts as unmuted, so an unknown state
                // leads to a mute call.
                bool isMuted = status.MuteState == "muted";
                if (isMuted)
                {
                    await _cli.Controller.UnmuteAsync();
                }
                else
                {
                    await _cli.Controller.MuteAsync();
                }
                // The message shows the new state, the opposite of isMuted: a speaker that was
                // muted prints "Mute: Off".
                Console.WriteLine($"sala>=> Mute: {(!isMuted ? "On" : "Off")}");
            }
        });
    }

    /// <summary>
    /// Lists the sources with their friendly names and types, marks the one playing now, and caches
    /// the list so that 'source &lt;index&gt;' uses the same numbering.
    /// </summary>
    private async Task ListSources()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var sources = await _cli.Controller!.GetSourcesAsync();
            if (sources == null || sources.Count == 0)
            {
                Console.WriteLine("sala>=> No sources available");
                return;
            }

            // The list is cached only after it is known to be non-empty, so an empty reply leaves
            // the earlier list in place.
            _lastFetchedSources = sources; // Store for play command

            Console.WriteLine();
            Console.WriteLine("=== Available Sources ===");
            for (int i = 0; i < sources.Count; i++)
            {
                var source = sources[i];
                string friendlyName = ConfigManager.Config.GetSourceFriendlyName(source);
                // The status is fetched inside the loop, once per source, and [ACTIVE] marks the
                // source whose SourceId equals the status source's id.
                var currentStatus = await _cli.Controller.GetStatusAsync();
                string active = (currentStatus?.Source?.SourceId == source.SourceId) ? " [ACTIVE]" : "";
                Console.WriteLine($"  [{i}] {friendlyName,-20} ({source.Type}){active}");
            }
            Console.WriteLine();
            Console.WriteLine("sala>=> Use 'source <index>' to play a source");
        });
    }

    /// <summary>
    /// Resolves the identifier in stages. A number is first taken as an index into the cached list.
    /// Otherwise, or when the index is out of range, the first source whose id matches exactly, or
    /// whose friendly name or type contains the text, is chosen. Case is ignored throughout.
    /// </summary>
    private async Task PlaySource(string identifier)
    {
        await ExecuteDeviceCommand(async () =>
        {
            // Check if identifier is a number (index)
            if (int.TryParse(identifier, out int index) && _lastFetchedSources != null)
            {
                // An out-of-range number does not fail here: it falls through to the text match,
                // so 'source 7' can still pick a source whose name contains "7".
                if (index >= 0 && index < _lastFetchedSources.Count)
                {
                    var source = _lastFetchedSources[index];
                    await _cli.Controller!.SetSourceAsync(source.SourceId);
                    Console.WriteLine($"sala>=> Playing source: {ConfigManager.Config.GetSourceFriendlyName(source)}");
                    return;
                }
            }
            
            // Try to find by name or type
            var sources = _lastFetchedSources ?? await _cli.Controller!.GetSourcesAsync();
            if (sources != null)
            {
                // Each source is checked against all three tests in turn, and list order decides
                // ties: with "Optical 1" and "Optical 2", 'source optical' picks whichever comes
                // first. Only when no sources were cached is the list fetched from the speaker,
                // and that fetch is not cached.
                var match = sources.FirstOrDefault(s => 
                    s.SourceId.Equals(identifier, StringComparison.OrdinalIgnoreCase) ||
                    ConfigManager.Config.GetSourceFriendlyName(s).Contains(identifier, StringComparison.OrdinalIgnoreCase) ||
                    s.Type.Contains(identifier, StringComparison.OrdinalIgnoreCase));
                
                if (match != null)
                {
                    await _cli.Controller!.SetSourceAsync(match.SourceId);
                    Console.WriteLine($"sala>=> Playing source: {ConfigManager.Config.GetSourceFriendlyName(match)}");
                    return;
                }
            }

            Console.WriteLine($"sala>=> Source not found: {identifier}");
        });
    }

    /// <summary>
    /// Shows cached discovery results with their indices, or else the saved address-to-name map. It
    /// prints nothing beyond a notice when no names are saved and no scan has found a device.
    /// </summary>
    private void ShowDeviceMap()
    {
        var devices = ConfigManager.Config.DeviceNames;
        
        if (devices.Count == 0 && (_lastDiscoveredDevices == null || _lastDiscoveredDevices.Count == 0))
        {
            Console.WriteLine("sala>=> No device names configured");
            return;
        }

        Console.WriteLine();
        Console.WriteLine("=== Device Map ===");
        
        // If we have discovered devices, show them with indices
        if (_lastDiscoveredDevices != null && _lastDiscoveredDevices.Count > 0)
        {
            // Lists the same indices as DiscoverDevices so that 'connect <index>' lines up with
            // this output, without the model column.
            int index = 0;
            foreach (var device in _lastDiscoveredDevices)
            {
                string friendlyName = ConfigManager.Config.GetDeviceFriendlyName(device.ip);
                string favorite = ConfigManager.Config.FavoriteDevices.Contains(device.ip) ? " *" : "";
                Console.WriteLine($"  [{index}] {friendlyName,-20} {device.ip,-15}{favorite}");
                index++;
            }
            Console.WriteLine();
            Console.WriteLine("sala>=> Use 'connect <index>' or 'connect <IP>' to connect");
        }
        else
        {
            // Fall back to config device names
            foreach (var kvp in devices)
            {
                string favorite = ConfigManager.Config.FavoriteDevices.Contains(kvp.Key) ? " *" : "";
                Console.WriteLine($"  {kvp.Key,-15} => {kvp.Value}{favorite}");
            }
            Console.WriteLine();
            Console.WriteLine("sala>=> Run 'discover' to find devices and enable index-based connection");
        }
        
        Console.WriteLine();
    }

    /// <summary>
    /// Stores the new name against the current address through ConfigManager and saves it at once.
    /// No controller call is made, and the name affects every later lookup by friendly name.
    /// </summary>
    private async Task RenameDevice(string newName)
    {
        if (!_cli.IsConnected)
        {
            Console.WriteLine("sala>=> Not connected to any device");
            return;
        }

        ConfigManager.Config.SetDeviceFriendlyName(_cli.CurrentDeviceIp!, newName);
        await ConfigManager.SaveAsync();
        Console.WriteLine($"sala>=> Device renamed to: {newName}");
    }

    /// <summary>
    /// Adds or removes the current address as a favourite and saves the result. Adding keeps at
    /// most one favourite.
    /// </summary>
    private async Task ToggleFavorite()
    {
        if (!_cli.IsConnected)
        {
            Console.WriteLine("sala>=> Not connected to any device");
            return;
        }

        string ip = _cli.CurrentDeviceIp!;
        // If the address is already a favourite, only that entry is removed, which can leave the
        // favourites empty.
        if (ConfigManager.Config.FavoriteDevices.Contains(ip))
        {
            ConfigManager.Config.FavoriteDevices.Remove(ip);
            Console.WriteLine("sala>=> Removed from favorites");
        }
        else
        {
            // The collection is cleared before adding, so starring speaker B after speaker A
            // leaves only B marked.
            ConfigManager.Config.FavoriteDevices.Clear();
            ConfigManager.Config.FavoriteDevices.Add(ip);
            Console.WriteLine("sala>=> Added to favorites");
        }
        await ConfigManager.SaveAsync();
    }

    private void ShowNamespace()
    {
        Console.WriteLine($"sala>=> Current namespace: {_cli.CurrentNamespace}");
        Console.WriteLine("sala>=> Available: devices (d), systems (s), groups (g)");
    }

    /// <summary>
    /// Parses a namespace word and stores it on the CLI. Only the stored value changes here; no
    /// request is sent to the speaker.
    /// </summary>
    private void SetNamespace(string ns)
    {
        // The input is lowercased first, so "D", "Devices" and "devices" all map to the same
        // value. Unrecognised words yield null and are rejected below.
        DevialetNamespace? newNamespace = ns.ToLower() switch
        {
            "device" or "devices" or "d" => DevialetNamespace.Devices,
            "system" or "systems" or "s" => DevialetNamespace.Systems,
            "groups" or "group" or "g" => DevialetNamespace.Groups,
            _ => null
        };

        if (newNamespace == null)
        {
            Console.WriteLine("sala>=> Invalid namespace. Use: devices (d), systems (s), groups (g)");
            return;
        }

        _cli.CurrentNamespace = newNamespace.Value;
        Console.WriteLine($"sala>=> Namespace set to: {newNamespace}");
    }

    /// <summary>
    /// Reads the current night-mode state and sends its opposite.
    /// </summary>
    private async Task ToggleNightMode()
    {
        await ExecuteDeviceCommand(async () =>
        {
            var nightMode = await _cli.Controller!.GetNightModeAsync();
            // A null reply counts as off, so an unreadable state leads to night mode being turned
            // on.
            bool newState = !(nightMode ?? false);
            await _cli.Controller.SetNightModeAsync(newState);
            Console.WriteLine($"sala>=> Night mode: {(newState ? "On" : "Off")}");
        });
    }

    /// <summary>
    /// Sends one request to start Bluetooth advertising, then reports success. Pairing itself is
    /// not tracked here.
    /// </summary>
    private async Task ActivateBluetooth()
    {
        await ExecuteDeviceCommand(async () =>
        {
            await _cli.Controller!.StartBluetoothAdvertisingAsync();
            Console.WriteLine("sala>=> Bluetooth pairing activated");
        });
    }

    /// <summary>
    /// Opens the config file with whatever program the OS associates with it. Failures, for example
    /// a missing file, are printed but not logged.
    /// </summary>
    private void OpenConfigFile()
    {
        try
        {
            string configPath = ConfigManager.ConfigFilePath;
            // UseShellExecute is needed to open a document path rather than start an executable;
            // without it, Process.Start fails for a data file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(configPath) 
            { 
                UseShellExecute = true 
            });
            Console.WriteLine($"sala>=> Opened: {configPath}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"sala>=> Failed to open config: {ex.Message}");
        }
    }

    /// <summary>
    /// Prints the entries LoggingService keeps in memory, the ones the log window shows, one line each.
    /// </summary>
    private void ShowLogs()
    {
        foreach (var entry in LoggingService.GetAll())
            Console.WriteLine(entry);
    }

    /// <summary>
    /// Chooses the scope from the connection state: connected means the current speaker in detail;
    /// otherwise a fresh scan with a summary of every speaker found.
    /// </summary>
    private async Task DumpDeviceInfo()
    {
        if (!_cli.IsConnected)
        {
            // If not connected, interrogate all devices
            await DumpAllDevices();
        }
        else
        {
            // Interrogate current device
            await DumpCurrentDevice();
        }
    }

    /// <summary>
    /// Runs its own five-second discovery and queries each speaker through a short-lived
    /// controller. Its results are not cached for 'connect', and it does not change the current
    /// connection.
    /// </summary>
    private async Task DumpAllDevices()
    {
        Console.WriteLine("sala>=> Scanning network and interrogating all devices...");
        
        try
        {
            // A single try surrounds the whole loop, so an exception on one speaker ends the dump
            // for the rest, and it is printed but not logged.
            var devices = await DeviceDiscoveryService.DiscoverAsync(TimeSpan.FromSeconds(5));
            
            foreach (var device in devices)
            {
                Console.WriteLine();
                Console.WriteLine($"=== Device: {device.ip} ===");
                
                foreach (DevialetNamespace ns in Enum.GetValues<DevialetNamespace>())
                {
                    // One controller per namespace; the using declaration disposes it at the end
                    // of its loop pass, so no connection from the dump outlives it.
                    using var controller = new DevialetController(device.ip, ns);
                    bool connected = await AnswersInNamespace(controller);
                    if (connected)
                    {
                        Console.WriteLine($"Namespace {ns}: ✓");
                        
                        // Get device info
                        var info = await controller.GetDeviceInfoAsync();
                        if (info != null)
                        {
                            Console.WriteLine($"  Model: {info.Model}");
                            Console.WriteLine($"  Serial: {info.Serial}");
                            Console.WriteLine($"  Firmware: {info.Release?.Version ?? "Unknown"}");
                        }
                        
                        // Get status
                        var status = await controller.GetStatusAsync();
                        if (status != null)
                        {
                            Console.WriteLine($"  State: {status.PlayingState}");
                            var volume = await controller.GetVolumeAsync();
                            Console.WriteLine($"  Volume: {volume}%");
                            Console.WriteLine($"  Source: {status.Source?.Type ?? "None"}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Namespace {ns}: ✗");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"sala>=> Dump failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Prints the fullest view of the connected speaker: identity fields, status, now-playing
    /// details and all sources with the active one marked. Each part is skipped when its request
    /// returns null.
    /// </summary>
    private async Task DumpCurrentDevice()
    {
        await ExecuteDeviceCommand(async () =>
        {
            Console.WriteLine();
            Console.WriteLine($"=== Device Dump: {_cli.CurrentDeviceIp} ===");
            
            // Device info
            var info = await _cli.Controller!.GetDeviceInfoAsync();
            // Skipping a null info still lets status and sources be printed, so one failed request
            // doesn't hide the others.
            if (info != null)
            {
                Console.WriteLine("Device Info:");
                Console.WriteLine($"  Model: {info.Model}");
                Console.WriteLine($"  Serial: {info.Serial}");
                Console.WriteLine($"  Firmware: {info.Release?.Version ?? "Unknown"}");
                Console.WriteLine($"  Device ID: {info.DeviceId}");
                Console.WriteLine($"  System ID: {info.SystemId}");
                Console.WriteLine($"  Group ID: {info.GroupId}");
            }
            
            // Current status
            var status = await _cli.Controller.GetStatusAsync();
            if (status != null)
            {
                Console.WriteLine("Status:");
                Console.WriteLine($"  State: {status.PlayingState}");
                var volume = await _cli.Controller.GetVolumeAsync();
                Console.WriteLine($"  Volume: {volume}%");
                Console.WriteLine($"  Muted: {status.MuteState == "muted"}");
                Console.WriteLine($"  Source: {status.Source?.Type ?? "None"}");
                
                // Once a title exists, artist and album are printed even when empty, unlike
                // ShowStatus, which leaves empty ones out.
                if (!string.IsNullOrEmpty(status.Metadata?.Title))
                {
                    Console.WriteLine("Now Playing:");
                    Console.WriteLine($"  Title: {status.Metadata?.Title}");
                    Console.WriteLine($"  Artist: {status.Metadata?.Artist}");
                    Console.WriteLine($"  Album: {status.Metadata?.Album}");
                }
            }
            
            // Sources
            var sources = await _cli.Controller.GetSourcesAsync();
            if (sources != null && sources.Count > 0)
            {
                Console.WriteLine($"Sources ({sources.Count}):");
                foreach (var source in sources)
                {
                    // Uses the status fetched above, so when that status was null no source is
                    // marked active.
                    string active = (status?.Source?.SourceId == source.SourceId) ? " [ACTIVE]" : "";
                    Console.WriteLine($"  {source.Type}: {ConfigManager.Config.GetSourceFriendlyName(source)}{active}");
                }
            }
            
            Console.WriteLine();
        });
    }

    /// <summary>
    /// Creates a throwaway controller for any address, even while connected to another speaker, and
    /// prints one availability line per value of the namespace enum. Exceptions are not caught here
    /// and reach the caller of ProcessCommand.
    /// </summary>
    private async Task TestEndpoints(string ip)
    {
        Console.WriteLine($"sala>=> Testing endpoints for {ip}...");
        foreach (DevialetNamespace ns in Enum.GetValues<DevialetNamespace>())
        {
            // One controller per namespace, disposed at the end of each pass and separate from
            // the CLI's own controller.
            using var controller = new DevialetController(ip, ns);
            bool connected = await AnswersInNamespace(controller);
            Console.WriteLine($"  {ns,-10} : {(connected ? "✓ Available" : "✗ Not available")}");
        }
    }

    /// <summary>
    /// Device info answers alike in every namespace, so the namespace's own target must answer
    /// too; an API error from it still means it did. Used by dump and test.
    /// </summary>
    private static async Task<bool> AnswersInNamespace(DevialetController controller)
    {
        bool connected = await controller.TestConnectivityAsync();
        try
        {
            connected = connected && await controller.GetStatusAsync() != null;
        }
        catch (DevialetApiException)
        {
        }
        return connected;
    }
}
