/*
 * Static console helpers for the CLI: they draw text tables, format durations and byte sizes,
 * build a progress bar, turn a user's device reference into an IP, ask yes/no questions and show a
 * spinner while an async action runs. All output goes straight to Console, and no method keeps
 * state between calls. ParseDeviceIdentifier reads friendly names from ConfigManager.Config, so
 * the config must be loaded before it is called. RunWithSpinner writes at a saved cursor position,
 * so any console output from the action itself can collide with the spinner cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using ixteVia.Models;
using ixteVia.Services;

namespace ixteVia.CLI;

public static class CliHelpers
{
    public static void PrintTable(string[] headers, List<string[]> rows)
    {
        // With null or empty headers nothing prints, but an empty rows list still prints the
        // header and separator lines.
        if (headers == null || rows == null || headers.Length == 0) return;

        // Calculate column widths
        var widths = new int[headers.Length];
        for (int i = 0; i < headers.Length; i++)
        {
            widths[i] = headers[i].Length;
        }

        foreach (var row in rows)
        {
            // Cells past the header count are ignored, and a short row simply prints fewer
            // columns.
            for (int i = 0; i < Math.Min(row.Length, headers.Length); i++)
            {
                if (row[i] != null && row[i].Length > widths[i])
                    widths[i] = row[i].Length;
            }
        }

        // Add padding
        for (int i = 0; i < widths.Length; i++)
        {
            // The extra two characters leave a gap between columns. The separator below uses
            // width-1 dashes plus a space so the dashes stay separated.
            widths[i] += 2;
        }

        // Print headers
        Console.Write("  ");
        for (int i = 0; i < headers.Length; i++)
        {
            Console.Write(headers[i].PadRight(widths[i]));
        }
        Console.WriteLine();

        // Print separator
        Console.Write("  ");
        for (int i = 0; i < headers.Length; i++)
        {
            Console.Write(new string('-', widths[i] - 1) + " ");
        }
        Console.WriteLine();

        // Print rows
        foreach (var row in rows)
        {
            Console.Write("  ");
            for (int i = 0; i < Math.Min(row.Length, headers.Length); i++)
            {
                // Null cells print as blank padding.
                Console.Write((row[i] ?? "").PadRight(widths[i]));
            }
            Console.WriteLine();
        }
    }

    public static string FormatDuration(int seconds)
    {
        // Negative input returns "0:00". Minutes never roll into hours, so 3725 gives "62:05".
        if (seconds < 0) return "0:00";
        var minutes = seconds / 60;
        var secs = seconds % 60;
        return $"{minutes}:{secs:00}";
    }

    public static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // Divides by 1024 until the value drops under 1024 or TB is reached. For example, 1536
        // gives "1.5 KB" and 2048 gives "2 KB", since "0.##" drops trailing zeros. Negative sizes
        // skip the loop and keep the "B" unit.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    public static string CreateProgressBar(int percent, int width = 20)
    {
        // Clamping keeps filled between 0 and width, so the count of spaces is never negative.
        if (percent < 0) percent = 0;
        if (percent > 100) percent = 100;

        // The cast truncates: 47% of 20 is 9.4, so the bar is 9 '=' and 11 spaces.
        var filled = (int)((percent / 100.0) * width);
        var empty = width - filled;
        
        return $"[{(new string('=', filled))}{(new string(' ', empty))}] {percent}%";
    }

    /// <summary>
    /// The order of the checks matters. A number in range is read as a list index first, so "0"
    /// picks the first IP and is never treated as a name. Any parseable IP is returned even if it
    /// is not in the list. Otherwise the first IP whose friendly name contains the input, ignoring
    /// case, wins, and null means no match.
    /// </summary>
    public static string? ParseDeviceIdentifier(string input, List<string> deviceIps)
    {
        // Try to parse as index number
        if (int.TryParse(input, out int index) && index >= 0 && index < deviceIps.Count)
        {
            return deviceIps[index];
        }

        // Try to parse as IP address
        if (IPAddress.TryParse(input, out _))
        {
            return input;
        }

        // Try to match by name (partial match)
        foreach (var ip in deviceIps)
        {
            var friendlyName = ConfigManager.Config.GetDeviceFriendlyName(ip);
            if (friendlyName.Contains(input, StringComparison.OrdinalIgnoreCase))
            {
                return ip;
            }
        }

        return null;
    }

    public static bool Confirm(string message, bool defaultYes = false)
    {
        // The capital letter marks which answer an empty reply gives.
        var defaultStr = defaultYes ? "[Y/n]" : "[y/N]";
        Console.Write($"{message} {defaultStr}: ");
        var response = Console.ReadLine()?.Trim().ToLower();

        // An empty reply, or null when input has ended, returns the default.
        if (string.IsNullOrEmpty(response))
            return defaultYes;

        // Only "y" or "yes" count as yes. Any other text returns false, even when defaultYes is
        // true.
        return response == "y" || response == "yes";
    }

    public static async Task RunWithSpinner(string message, Func<Task> action)
    {
        var spinnerChars = new[] { '|', '/', '-', '\\' };
        var spinnerIndex = 0;
        // This flag is set by the finally block and polled by the spinner loop, which stops it.
        var completed = false;

        var cursorLeft = Console.CursorLeft;
        var cursorTop = Console.CursorTop;

        Console.Write($"{message} ");

        // Start spinner in background
        var spinnerTask = Task.Run(async () =>
        {
            while (!completed)
            {
                // The spinner cell is the column just after the message and its trailing space.
                Console.SetCursorPosition(cursorLeft + message.Length + 1, cursorTop);
                Console.Write(spinnerChars[spinnerIndex]);
                spinnerIndex = (spinnerIndex + 1) % spinnerChars.Length;
                await Task.Delay(100);
            }
        });

        // Exceptions from the action still propagate to the caller after the finally block has
        // run.
        try
        {
            await action();
        }
        finally
        {
            // Runs even when the action throws, so the spinner always stops and the check mark is
            // always printed.
            completed = true;
            // Awaiting the spinner lets its last write finish before the check mark overwrites the
            // same cell.
            await spinnerTask;
            Console.SetCursorPosition(cursorLeft + message.Length + 1, cursorTop);
            Console.WriteLine("✓");
        }
    }
}
