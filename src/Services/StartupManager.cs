/*
 * Controls whether the app launches at Windows logon through a value named after the app under the
 * current user's Run registry key. IsSetToRunOnStartup reads that value and counts it as enabled
 * only when it points at the running executable. SetRunOnStartup writes the quoted path, with "
 * -minimized" when the tray-on-startup option is on, or removes the value. UpdateStartupEntry
 * rewrites an existing entry so a changed tray option reaches the stored command line.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ixteVia.Services
{
    public static class StartupManager
    {
        /// <summary>
        /// The same value name is used for reading, writing and deleting, so changing it orphans
        /// entries written under the old name.
        /// </summary>
        private const string APP_NAME = "ixteVia";
        private const string REGISTRY_RUN_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        
        /// <summary>
        /// Check if the application is set to run on startup via registry
        /// </summary>
        /// <returns>True if set to run on startup, false otherwise</returns>
        public static bool IsSetToRunOnStartup()
        {
            try
            {
                // The key is opened read-only. A missing Run key means the app cannot be
                // registered, so the method reports false.
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_RUN_KEY, false))
                {
                    if (key == null)
                        return false;
                        
                    var value = key.GetValue(APP_NAME) as string;
                    if (string.IsNullOrEmpty(value))
                        return false;
                        
                    // Check if the path matches current executable
                    var currentExePath = Application.ExecutablePath;
                    // Three stored forms count as this executable: the quoted path alone, the
                    // quoted path followed by a space and arguments (the form written below with "
                    // -minimized"), or the bare unquoted path. An entry pointing at another copy
                    // of the exe returns false.
                    return value.Equals($"\"{currentExePath}\"", StringComparison.OrdinalIgnoreCase) ||
                           value.StartsWith($"\"{currentExePath}\" ", StringComparison.OrdinalIgnoreCase) ||
                           value.Equals(currentExePath, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogException(ex, "STARTUP", "Failed to check startup registry");
                // Read failures are treated as not registered, so callers get a plain false rather
                // than an exception.
                return false;
            }
        }
        
        /// <summary>
        /// Set whether the application should run on startup
        /// </summary>
        /// <param name="enable">True to enable startup, false to disable</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool SetRunOnStartup(bool enable)
        {
            try
            {
                // Opened writable, and created if missing, under the current user's hive, so no
                // machine-wide key is touched.
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_RUN_KEY))
                {
                    if (key == null)
                    {
                        LoggingService.Error("STARTUP", "Failed to open registry key for writing");
                        return false;
                    }
                    
                    if (enable)
                    {
                        // Build the command line with proper quoting
                        var commandLine = $"\"{Application.ExecutablePath}\"";
                        
                        // Add command line arguments based on configuration
                        if (ConfigManager.Config.MinimizeToTrayOnStartup)
                        {
                            // Add -minimized argument to start minimized to tray
                            commandLine += " -minimized";
                        }
                        
                        // SetValue replaces any existing value of this name, so enabling twice
                        // leaves one entry carrying the latest arguments.
                        key.SetValue(APP_NAME, commandLine);
                        LoggingService.Info("STARTUP", $"Added to user logon autostart: {commandLine}");
                    }
                    else
                    {
                        // Removing an absent value is skipped, and passing false to DeleteValue
                        // also keeps a missing value from throwing.
                        if (key.GetValue(APP_NAME) != null)
                        {
                            key.DeleteValue(APP_NAME, false);
                            LoggingService.Info("STARTUP", "Removed from user logon autostart");
                        }
                    }
                    
                    // Disabling when no entry existed also counts as success.
                    return true;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LoggingService.LogException(ex, "STARTUP", "Insufficient permissions to modify logon autostart registry");
                // Failures are both logged and shown to the user in a modal dialog, and then the
                // method returns false.
                MessageBox.Show("Unable to modify Windows logon autostart settings. The application may need to be run as administrator to change this setting.", 
                              "Permission Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                LoggingService.LogException(ex, "STARTUP", "Failed to modify logon autostart registry");
                MessageBox.Show($"Failed to modify Windows logon autostart settings: {ex.Message}", 
                              "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Update startup entry if needed
        /// </summary>
        public static void UpdateStartupEntry()
        {
            // Only a matching entry is rewritten, so toggling the tray option updates the
            // arguments without enabling autostart for users who never turned it on.
            if (IsSetToRunOnStartup())
            {
                // Re-set the startup entry to update the command line arguments
                SetRunOnStartup(true);
            }
        }
    }
}
