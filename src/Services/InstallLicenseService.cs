/*
 * Produces one install ID per Windows user and machine, stores it, and appends it together with
 * the application version to outgoing URLs. GetLicenseId checks an in-memory cache, then the
 * current user's registry, then a LicenseId property on the loaded config. Only if all of these
 * fail does it build an ID from a SHA-256 hash of the machine name, a network adapter MAC address
 * and the Windows Product ID, formatted like a GUID and written back to the registry. A random
 * GUID is used only when building the hash throws. All cache access happens under one lock, and
 * ResetLicenseId clears both the cache and the registry value.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Manages installation tracking with MAC address-based license IDs
    /// </summary>
    public static class InstallLicenseService
    {
        /// <summary>
        /// Null until the first successful GetLicenseId call; it is read and written only under
        /// _lock.
        /// </summary>
        private static string _cachedLicenseId = null;
        /// <summary>
        /// Held across the whole lookup, including registry I/O and hashing, so concurrent first
        /// calls cannot generate and store two different IDs.
        /// </summary>
        private static readonly object _lock = new object();
        
        // Registry key for storing install ID
        private const string REGISTRY_KEY_PATH = @"SOFTWARE\ixteVia";
        /// <summary>
        /// Used both as the registry value name and as the config property name that
        /// GetStoredLicenseId looks up by reflection.
        /// </summary>
        private const string REGISTRY_VALUE_NAME = "LicenseId";

        // Version reported in telemetry
        private const string APP_VERSION = "1.0.0.813";

        /// <summary>
        /// Gets or generates a unique MAC address-based license ID
        /// </summary>
        public static string GetLicenseId()
        {
            lock (_lock)
            {
                // Once cached, the ID is returned for the rest of the process, even if the
                // registry value is later changed outside this class.
                if (!string.IsNullOrEmpty(_cachedLicenseId))
                {
                    return _cachedLicenseId;
                }

                // Try to get from storage first
                var storedId = GetStoredLicenseId();
                if (!string.IsNullOrEmpty(storedId))
                {
                    _cachedLicenseId = storedId;
                    return storedId;
                }

                // Generate new License ID based on MAC address
                var newId = GenerateLicenseId();
                // The ID is cached even if storing fails, so it stays stable for this process. The
                // next run recomputes it, and on unchanged hardware the hash-based path gives the
                // same value.
                StoreLicenseId(newId);
                _cachedLicenseId = newId;
                
                return newId;
            }
        }

        /// <summary>
        /// Gets the stored license ID from registry or config
        /// </summary>
        private static string GetStoredLicenseId()
        {
            // Try registry first
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null)
                    {
                        // Values that are missing, empty, not strings or not parseable as GUIDs
                        // are ignored, and the config fallback is tried next.
                        var value = key.GetValue(REGISTRY_VALUE_NAME) as string;
                        if (!string.IsNullOrEmpty(value) && IsValidGuid(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Debug("LICENSE", $"Failed to read from registry: {ex.Message}");
            }

            // Try config file as fallback
            try
            {
                var config = ConfigManager.Config;
                if (config != null)
                {
                    // Check if there's a LicenseId property
                    var propInfo = config.GetType().GetProperty(REGISTRY_VALUE_NAME);
                    // Reflection keeps this working when the config type has no LicenseId
                    // property; in that case propInfo is null and the method returns null.
                    if (propInfo != null)
                    {
                        var value = propInfo.GetValue(config) as string;
                        if (!string.IsNullOrEmpty(value) && IsValidGuid(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch
            {
                // Silent fail - will generate new ID
            }

            return null;
        }

        /// <summary>
        /// Stores the license ID in registry
        /// </summary>
        private static void StoreLicenseId(string licenseId)
        {
            try
            {
                // CreateSubKey opens the key if it exists or creates it, so the first run and
                // later runs take the same path; any existing value is overwritten.
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null)
                    {
                        key.SetValue(REGISTRY_VALUE_NAME, licenseId);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Debug("LICENSE", $"Failed to write to registry: {ex.Message}");
                
                // The second log call is wrapped separately so that a failure inside logging
                // cannot escape StoreLicenseId.
                try
                {
                    LoggingService.Debug("LICENSE", "Could not persist license ID to storage");
                }
                catch
                {
                    // Complete failure - app will generate a new ID each run
                }
            }
        }

        /// <summary>
        /// Generates a unique License ID from machine fingerprint
        /// </summary>
        private static string GenerateLicenseId()
        {
            // Create a fingerprint based on stable machine characteristics
            var fingerprint = GenerateHardwareFingerprint();
            // Null comes back only when building the fingerprint threw; a successful hash is
            // always 64 hex characters.
            if (!string.IsNullOrEmpty(fingerprint))
            {
                // Format as a GUID-like string for consistency
                return FormatAsGuid(fingerprint);
            }

            // Ultimate fallback to GUID if hardware ID generation fails
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Generates a hardware-based fingerprint that remains stable across reboots
        /// </summary>
        private static string GenerateHardwareFingerprint()
        {
            try
            {
                // Strategy 1: Combine multiple stable identifiers
                var identifiers = new StringBuilder();
                
                // Get machine name (usually stable)
                identifiers.Append(Environment.MachineName);
                // The first dash is always appended. With a MAC and a Product ID the input reads
                // NAME-MAC-ProductId; with neither, it is just the machine name followed by a
                // dash.
                identifiers.Append("-");
                
                // Get primary network adapter MAC (stable)
                var macAddress = GetPrimaryMacAddress();
                if (!string.IsNullOrEmpty(macAddress))
                {
                    identifiers.Append(macAddress);
                    identifiers.Append("-");
                }

                // Get Windows Product ID (stable across reboots)
                var productId = GetWindowsProductId();
                if (!string.IsNullOrEmpty(productId))
                {
                    identifiers.Append(productId);
                }

                // Create hash from combined identifiers
                using (var sha256 = SHA256.Create())
                {
                    // The combined string is hashed as UTF-8, so a change in any one part, such as
                    // a different adapter sorting first, gives a wholly different hash and
                    // therefore a different ID.
                    var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(identifiers.ToString()));
                    // BitConverter renders the bytes as dash-separated uppercase hex pairs;
                    // removing the dashes and lowering the case gives 64 lowercase hex characters
                    // for the 32-byte digest.
                    return BitConverter.ToString(hash).Replace("-", "").ToLower();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Debug("LICENSE", $"Failed to generate hardware fingerprint: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Gets the MAC address of the primary network adapter
        /// </summary>
        private static string GetPrimaryMacAddress()
        {
            // Keeps interfaces that are Up and not loopback, orders them by Speed ascending and
            // uses the first; ties keep enumeration order because OrderBy is stable.
            try
            {
                // Find the primary network adapter (one that's up and not loopback)
                var primaryNic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                                 nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .OrderBy(nic => nic.Speed)
                    .FirstOrDefault();

                if (primaryNic != null)
                {
                    // PhysicalAddress.ToString gives the bytes as uppercase hex with no
                    // separators, and can be empty for interfaces without a hardware address.
                    return primaryNic.GetPhysicalAddress().ToString();
                }
            }
            catch
            {
                // Ignore errors, return null
            }

            return null;
        }

        /// <summary>
        /// Gets the Windows Product ID from registry
        /// </summary>
        private static string GetWindowsProductId()
        {
            try
            {
                // Read from the machine-wide HKEY_LOCAL_MACHINE hive; a missing key or value, or a
                // non-string value, gives null.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        return key.GetValue("ProductId") as string;
                    }
                }
            }
            catch
            {
                // Ignore errors, return null
            }

            return null;
        }

        /// <summary>
        /// Formats a hash as a GUID for consistency
        /// </summary>
        private static string FormatAsGuid(string hash)
        {
            // Pad or truncate to 32 characters (GUID length without dashes)
            if (hash.Length >= 32)
            {
                // For the 64-character SHA-256 hex, only the first 32 characters are used, split
                // 8-4-4-4-12, and the trailing 32 are dropped. Because the input is hex, the
                // result always parses with Guid.TryParse, so stored IDs pass IsValidGuid on later
                // runs.
                return $"{hash.Substring(0, 8)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}-{hash.Substring(16, 4)}-{hash.Substring(20, 12)}";
            }
            
            // If too short, pad with zeros
            hash = hash.PadRight(32, '0');
            // Reached only for inputs shorter than 32 characters, which the hash path never
            // produces; for example, a 20-character input gets 12 trailing zeros.
            return $"{hash.Substring(0, 8)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}-{hash.Substring(16, 4)}-{hash.Substring(20, 12)}";
        }

        /// <summary>
        /// Validates if a string is a valid GUID format
        /// </summary>
        private static bool IsValidGuid(string value)
        {
            // Accepts any string form that Guid.TryParse understands, with or without braces or
            // dashes.
            return Guid.TryParse(value, out _);
        }

        /// <summary>
        /// Formats a URL with license and version parameters for telemetry
        /// </summary>
        public static string FormatUrlWithTelemetry(string baseUrl, bool includeVersion = true)
        {
            // Null or empty input is returned unchanged, without touching the license ID.
            if (string.IsNullOrEmpty(baseUrl))
            {
                return baseUrl;
            }

            try
            {
                // May trigger generation and a registry write on first use.
                var licenseId = GetLicenseId();
                var version = APP_VERSION;

                // Example: a base URL ending in /update becomes /update?license=<id>&version=<v>,
                // while one that already has ?a=1 gets &license=<id> appended instead.
                var separator = baseUrl.Contains("?") ? "&" : "?";
                var formattedUrl = $"{baseUrl}{separator}license={Uri.EscapeDataString(licenseId)}";
                
                if (includeVersion)
                {
                    formattedUrl += $"&version={Uri.EscapeDataString(version)}";
                }

                return formattedUrl;
            }
            catch (Exception ex)
            {
                LoggingService.Debug("LICENSE", $"Failed to format URL: {ex.Message}");
                // Any failure, including one during the ID lookup, falls back to the unmodified
                // URL.
                return baseUrl; // Return original URL if formatting fails
            }
        }

        /// <summary>
        /// Resets the license ID (for testing or user request)
        /// </summary>
        public static void ResetLicenseId()
        {
            lock (_lock)
            {
                // Clearing the cache forces the next GetLicenseId to consult storage again.
                _cachedLicenseId = null;
                
                // Remove from registry
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
                    {
                        // DeleteValue with false does not throw when the value is absent, and a
                        // missing key leaves key null so nothing happens. The next GetLicenseId
                        // may still find the ID through the config property; otherwise it
                        // regenerates the ID, which on unchanged hardware reproduces the same
                        // hash-based value.
                        key?.DeleteValue(REGISTRY_VALUE_NAME, false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Gets telemetry information for display/debugging
        /// </summary>
        public static string GetTelemetryInfo()
        {
            // Calling GetLicenseId here can create and store an ID as a side effect; the four
            // lines are joined with a bare newline.
            var licenseId = GetLicenseId();
            var version = APP_VERSION;
            var machineName = Environment.MachineName;
            var osVersion = Environment.OSVersion.ToString();

            return $"License ID: {licenseId}\n" +
                   $"Version: {version}\n" +
                   $"Machine: {machineName}\n" +
                   $"OS: {osVersion}";
        }
    }
}
