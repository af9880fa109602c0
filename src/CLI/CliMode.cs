/*
 * Runs the interactive read-and-execute loop for console mode. The class holds the single live
 * connection (controller plus IP) and the chosen namespace. Every command except exit, quit and q
 * goes to CliCommands, which gets this instance so it can call ConnectToDevice, Disconnect,
 * Controller and CurrentNamespace. RunAsync prints a banner, tries the last saved device, then
 * loops until an exit command clears _running. Only one controller exists at a time: each new one
 * disposes the one before it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ixteVia.Models;
using ixteVia.Services;

namespace ixteVia.CLI;

public class CliMode
{
    /// <summary>
    /// Set only after a successful connectivity test. Together with _controller it decides
    /// IsConnected.
    /// </summary>
    private string? _currentDeviceIp;
    private DevialetController? _controller;
    /// <summary>
    /// Starts from the configured preferred namespace. Changing it through CurrentNamespace
    /// rebuilds a live controller.
    /// </summary>
    private DevialetNamespace _currentNamespace;
    private readonly CliCommands _commands;
    private bool _running = true;

    public CliMode()
    {
        _commands = new CliCommands(this);
        // ConfigManager.Config must be loaded before this constructor runs.
        _currentNamespace = ConfigManager.Config.PreferredNamespace;
    }

    public async Task RunAsync()
    {
        Console.WriteLine();
        Console.WriteLine("===========================================");
        Console.WriteLine("  ixteVia CLI Mode v1.0.0.813");
        Console.WriteLine("  Control your Devialet Phantom speakers");
        Console.WriteLine("===========================================");
        Console.WriteLine();
        Console.WriteLine("CLI Mode Active - Commands:");
        Console.WriteLine("  help    - Show all available commands");
        Console.WriteLine("  discover - Find devices on network");
        Console.WriteLine("  status  - Show device status");
        Console.WriteLine("  play    - Start playback");
        Console.WriteLine("  pause   - Pause playback");
        Console.WriteLine("  exit    - Quit CLI mode");
        Console.WriteLine();
        Console.WriteLine("Type a command and press Enter:");
        Console.WriteLine();

        // Try to connect to last device automatically
        var lastIp = ConfigManager.Config.LastConnectedDeviceIp;
        if (!string.IsNullOrEmpty(lastIp))
        {
            Console.WriteLine($"Attempting to connect to last device: {lastIp}");
            // The result is ignored. A failed attempt prints a message and the loop starts
            // unconnected.
            await ConnectToDevice(lastIp);
        }

        // Main REPL loop
        while (_running)
        {
            // Catching here stops one failing command from ending the session. The error is
            // printed and logged, and the loop goes on.
            try
            {
                var input = GetInput();
                if (string.IsNullOrEmpty(input))
                    continue;

                await ProcessCommand(input);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"sala>=> Error: {ex.Message}");
                LoggingService.Error("CLI", "Command execution error", ex);
            }
        }
    }

    private string GetInput()
    {
        // The prompt shows the device IP once a connection has succeeded.
        Console.Write(_currentDeviceIp != null ? $"sala@{_currentDeviceIp}>" : "sala>");
        Console.Out.Flush();
        // Null from ReadLine means standard input has closed, which ends the loop.
        var line = Console.ReadLine();
        if (line == null) _running = false;
        return line?.Trim() ?? "";
    }

    private async Task ProcessCommand(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return;

        // Repeated spaces collapse. The command is lowercased, but the arguments keep their case.
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;

        var command = parts[0].ToLower();
        var args = parts.Skip(1).ToArray();

        // Exit is handled here rather than in CliCommands because only this class owns _running.
        if (command == "exit" || command == "quit" || command == "q")
        {
            _running = false;
            Console.WriteLine("sala>=> Shutting Down");
            return;
        }

        await _commands.ProcessCommand(command, args);
    }

    public async Task<bool> ConnectToDevice(string ip)
    {
        try
        {
            Console.WriteLine($"sala>=> Connecting to {ip}...");
            
            // The old controller and its IP are dropped before the new attempt. A failed attempt
            // therefore leaves IsConnected false, and the bare prompt, even if a device was
            // connected before.
            _controller?.Dispose();
            _currentDeviceIp = null;
            // Built with the chosen namespace, as the CurrentNamespace setter does.
            _controller = new DevialetController(ip, _currentNamespace);
            
            if (await _controller.TestConnectivityAsync())
            {
                _currentDeviceIp = ip;
                // The IP is saved only after the test passes, so the next RunAsync reconnects only
                // to a device that answered.
                ConfigManager.Config.LastConnectedDeviceIp = ip;
                await ConfigManager.SaveAsync();
                
                var info = await _controller.GetDeviceInfoAsync();
                // A null info still counts as connected. Only the extra model and firmware lines
                // are skipped.
                if (info != null)
                {
                    var deviceName = ConfigManager.Config.GetDeviceFriendlyName(ip);
                    Console.WriteLine($"sala>=> Connected to: {deviceName}");
                    Console.WriteLine($"sala>=> Model: {info.Model ?? "Unknown"}");
                    Console.WriteLine($"sala>=> Firmware: {info.Release?.Version ?? "Unknown"}");
                }
                else
                {
                    Console.WriteLine($"sala>=> Connected to {ip}");
                }
                
                return true;
            }
            else
            {
                Console.WriteLine($"sala>=> Failed to connect to {ip}");
                _controller.Dispose();
                _controller = null;
                return false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"sala>=> Connection error: {ex.Message}");
            // A throw from the constructor or the test also leaves no controller behind.
            _controller?.Dispose();
            _controller = null;
            return false;
        }
    }

    public void Disconnect()
    {
        if (_controller != null)
        {
            _controller.Dispose();
            _controller = null;
            _currentDeviceIp = null;
            Console.WriteLine("sala>=> Disconnected");
        }
        else
        {
            Console.WriteLine("sala>=> Not connected to any device");
        }
    }

    public DevialetController? Controller => _controller;
    public string? CurrentDeviceIp => _currentDeviceIp;
    public DevialetNamespace CurrentNamespace 
    { 
        get => _currentNamespace;
        set 
        {
            _currentNamespace = value;
            // The controller is rebuilt with the new namespace only while connected, and without a
            // fresh connectivity test. Otherwise the value is just stored for later.
            if (_controller != null && _currentDeviceIp != null)
            {
                _controller.Dispose();
                _controller = new DevialetController(_currentDeviceIp, value);
            }
        }
    }
    public bool IsConnected => _controller != null && _currentDeviceIp != null;
}
