/*
 * Reads the switches the program was started with, or that a second copy forwarded, for the
 * one-shot command mode. -help and -status are answered on the console and the caller is told to
 * exit; -minimized and -connect:<ip> only shape the window, so the caller opens it. Switches start
 * with - or / and ignore case, and a value follows a colon as in uimode:cli. Output, errors and
 * exit codes go through CmdErrorHandler. Nothing here ends the process itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ixteVia.Services;

namespace ixteVia;

/// <summary>
/// What the command line asked of the window; DeviceForm reads it once the window is shown.
/// </summary>
public static class CommandLineArgs
{
    /// <summary>
    /// Speaker address from -connect:&lt;ip&gt;. When set, the shown window connects to it instead of
    /// loading the saved list.
    /// </summary>
    public static string? ConnectToIp { get; set; }
}

public static class CommandLineHandler
{
    /// <summary>
    /// Returns true ("exit now") when a switch was answered here (-help, -status). -connect:&lt;ip&gt;
    /// is stored in CommandLineArgs; it, -minimized, uimode: entries and anything unrecognised
    /// return false so the window can open.
    /// </summary>
    public static async Task<bool> ProcessCommandLineArgs(string[] args)
    {
        string? connectIp = null;
        string? statusIp = null;
        bool status = false;

        foreach (var arg in args)
        {
            // uimode: entries carry no prefix, so they are skipped here along with plain words.
            if (!TryParseSwitch(arg, out var name, out var value))
                continue;

            switch (name)
            {
                case "help":
                    PrintUsage();
                    return true;
                case "status":
                    status = true;
                    statusIp = value ?? statusIp;
                    break;
                case "connect":
                    connectIp = value ?? connectIp;
                    break;
            }
        }

        if (status)
        {
            // -status -connect:<ip> also names the speaker to query.
            await ShowStatusAsync(statusIp ?? connectIp);
            return true;
        }

        if (connectIp != null)
        {
            CommandLineArgs.ConnectToIp = connectIp;
        }
        return false;
    }

    /// <summary>
    /// True for switches that only shape the window (-minimized, -connect:&lt;ip&gt;), which Program
    /// sends to the window rather than to command mode.
    /// </summary>
    public static bool IsWindowSwitch(string arg) =>
        TryParseSwitch(arg, out var name, out var value) && (name == "minimized" || (name == "connect" && value != null));

    /// <summary>
    /// Splits "-name:value" or "/name:value" into a lowercased name and a value, null when absent.
    /// </summary>
    private static bool TryParseSwitch(string arg, out string name, out string? value)
    {
        name = "";
        value = null;
        if (arg == null || arg.Length < 2 || (arg[0] != '-' && arg[0] != '/'))
            return false;

        var parts = arg.Substring(1).Split(new[] { ':' }, 2);
        name = parts[0].ToLowerInvariant();
        if (parts.Length > 1 && parts[1].Trim().Length > 0)
            value = parts[1].Trim();
        return true;
    }

    private static void PrintUsage()
    {
        var output = new CmdErrorHandler();
        output.DisplayResult("Usage: ixteVia [switches]   (switches start with - or /)");
        output.DisplayResult("  -help            Show this help");
        output.DisplayResult("  -status[:<ip>]   Print a speaker's status (default: last connected, else the favourite)");
        output.DisplayResult("  -connect:<ip>    Open the window and connect to the speaker at <ip>");
        output.DisplayResult("  -minimized       Open the window minimized to the tray (when set to on startup)");
        output.DisplayResult("  uimode:cli       Interactive console (uimode:gui, uimode:cmd force the other modes)");
    }

    /// <summary>
    /// Prints one "Name: value" line per field. The address comes from the switch, then the last
    /// connected speaker, then the first favourite; none, or a speaker that does not answer, prints
    /// an error and sets exit code 1. Other failures are graded by CmdErrorHandler.
    /// </summary>
    private static async Task ShowStatusAsync(string? ip)
    {
        var output = new CmdErrorHandler();
        if (string.IsNullOrEmpty(ip))
            ip = ConfigManager.Config.LastConnectedDeviceIp;
        if (string.IsNullOrEmpty(ip))
            ip = ConfigManager.Config.FavoriteDevices.FirstOrDefault();
        if (string.IsNullOrEmpty(ip))
        {
            output.DisplayError("No speaker given or saved. Use -status:<ip>");
            output.SetExitCode(1);
            return;
        }

        try
        {
            using var controller = new DevialetController(ip, ConfigManager.Config.PreferredNamespace);
            if (!await controller.TestConnectivityAsync())
            {
                output.DisplayError($"Failed to get device status: {ip} is not responding");
                output.SetExitCode(1);
                return;
            }

            await controller.InitializeAsync();
            var status = await controller.GetStatusAsync();
            if (status == null)
            {
                output.DisplayError("Failed to get device status");
                output.SetExitCode(1);
                return;
            }
            var volume = await controller.GetVolumeAsync();

            // A saved name wins; otherwise the name the speaker reports.
            var name = ConfigManager.Config.DeviceNames.TryGetValue(ip, out var saved) ? saved
                : (await controller.GetDeviceInfoAsync())?.DeviceName;
            output.DisplayResult($"Device: {(string.IsNullOrEmpty(name) ? ip : name)}");
            output.DisplayResult($"IP: {ip}");
            output.DisplayResult($"Source: {status.Source?.Type ?? "None"}");
            output.DisplayResult($"State: {(string.IsNullOrEmpty(status.PlayingState) ? "Unknown" : status.PlayingState)}");
            output.DisplayResult($"Volume: {volume}%");
            output.DisplayResult($"Muted: {(status.MuteState == "muted" ? "Yes" : "No")}");
            if (!string.IsNullOrEmpty(status.Metadata?.Title))
            {
                output.DisplayResult($"Playing: {status.Metadata!.Title}");
                if (!string.IsNullOrEmpty(status.Metadata.Artist))
                    output.DisplayResult($"Artist: {status.Metadata.Artist}");
                if (!string.IsNullOrEmpty(status.Metadata.Album))
                    output.DisplayResult($"Album: {status.Metadata.Album}");
            }
        }
        catch (Exception ex)
        {
            output.HandleException(ex, "status");
        }
    }
}
