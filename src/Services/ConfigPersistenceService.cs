/*
 * Reads and writes the settings file as JSON with Newtonsoft.Json for ConfigManager. Load returns
 * a default AppConfig when the file is missing, when its JSON is well-formed but does not fit
 * AppConfig, or on any error other than a JSON one. It throws ConfigurationParseException only
 * when the text cannot be parsed as JSON at all. SaveAsync lets one write run at a time through a
 * single-slot semaphore and overwrites the whole file with indented JSON; Save blocks on it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Handles configuration file I/O operations (load/save) with proper serialization
    /// </summary>
    public class ConfigPersistenceService
    {
        /// <summary>
        /// Fixed at construction; ConfigManager builds a new instance whenever the path changes.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// A count of 1 allows one write at a time per instance. Load does not take it, so a read
        /// can overlap a write.
        /// </summary>
        private readonly SemaphoreSlim _saveSemaphore;

        public ConfigPersistenceService(string configFilePath)
        {
            // A null path fails here rather than at the first read or write.
            _configFilePath = configFilePath ?? throw new ArgumentNullException(nameof(configFilePath));
            _saveSemaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Loads configuration from disk
        /// </summary>
        public AppConfig Load(bool ignoreBackup = false)
        {
            LoggingService.Info("CONFIG_PERSISTENCE", "Loading configuration...");

            try
            {
                if (!File.Exists(_configFilePath))
                {
                    LoggingService.Info("CONFIG_PERSISTENCE", "Config file not found, creating new configuration");
                    // A missing file is normal on first run and yields defaults without writing
                    // anything.
                    return new AppConfig();
                }

                var json = File.ReadAllText(_configFilePath);
                LoggingService.Debug("CONFIG_PERSISTENCE", "Loading configuration", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ConfigPath"] = _configFilePath,
                    ["FileSize"] = new FileInfo(_configFilePath).Length
                });

                // Parse configuration
                AppConfig config;
                try
                {
                    // First try to parse normally
                    config = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                    // A literal JSON null becomes a fresh default, and EnsureInitialized then runs
                    // on every loaded object.
                    config.EnsureInitialized();
                }
                catch (JsonException)
                {
                    // If that fails, attempt to migrate from old format
                    LoggingService.Info("CONFIG_PERSISTENCE", "Attempting legacy config format migration");
                    
                    // Try to parse the JSON as a generic object first
                    var tempConfig = JsonConvert.DeserializeObject<dynamic>(json);
                    
                    // Create new config with backward compatibility
                    config = new AppConfig();
                    // Reached when the text is valid JSON but does not match AppConfig: the
                    // generic parse only confirms that it is well-formed, and the result is a
                    // default object. If the text is not JSON at all, that parse throws as well
                    // and the outer handler converts the error.
                    config.EnsureInitialized();
                    
                    LoggingService.Warning("CONFIG_PERSISTENCE", "Legacy config migrated, will save new format");
                }

                LoggingService.Info("CONFIG_PERSISTENCE", "Configuration loaded successfully", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["HiddenSourcesCount"] = config.HiddenSources.Count,
                    ["DeviceNamesCount"] = config.DeviceNames.Count,
                    ["FavoriteDevicesCount"] = config.FavoriteDevices.Count,
                    ["SourceFriendlyNamesCount"] = config.SourceFriendlyNames.Count,
                    ["HiddenDevicesCount"] = config.HiddenDevices.Count
                });

                return config;
            }
            catch (JsonException ex)
            {
                LoggingService.Error("CONFIG_PERSISTENCE", "Failed to parse configuration file, using defaults", ex);
                // JSON errors that escape the fallback become ConfigurationParseException, keeping
                // the original as the inner exception; this is the one failure ConfigManager
                // answers by backing up the file.
                throw new ConfigurationParseException("Failed to parse configuration file", ex);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an I/O error while reading, returns defaults instead
                // of throwing.
                LoggingService.Error("CONFIG_PERSISTENCE", "Failed to load configuration, using defaults", ex);
                // Return default config on other errors
                return new AppConfig();
            }
        }

        /// <summary>
        /// Saves configuration to disk with proper JSON formatting
        /// </summary>
        public async Task SaveAsync(AppConfig config, CancellationToken cancellationToken = default)
        {
            if (config == null)
            {
                // A null config is rejected before the semaphore is touched.
                throw new ArgumentNullException(nameof(config));
            }

            LoggingService.Debug("CONFIG_PERSISTENCE", $"=== SaveAsync START - Thread: {Thread.CurrentThread.ManagedThreadId} ===");
            LoggingService.Debug("CONFIG_PERSISTENCE", "Starting configuration save");

            bool acquired = false;
            try
            {
                // Use semaphore to prevent concurrent saves
                acquired = await _saveSemaphore.WaitAsync(5000, cancellationToken); // 5 second timeout
                
                // Waits up to 5000 ms. A cancelled token throws OperationCanceledException, and a
                // plain timeout returns false and becomes a TimeoutException. Either way acquired
                // stays false, so the finally does not release a slot it never took.
                if (!acquired)
                {
                    LoggingService.Warning("CONFIG_PERSISTENCE", "Failed to acquire save semaphore within timeout");
                    throw new TimeoutException("Failed to acquire save lock within timeout");
                }

                LoggingService.StartOperation("ConfigPersistenceSave");
                LoggingService.Info("CONFIG_PERSISTENCE", "Saving configuration to disk");
                LoggingService.Debug("CONFIG_PERSISTENCE", "Semaphore acquired, proceeding with save");

                // Ensure directory exists
                var directory = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    // Recreates the folder if it has been removed since startup.
                    Directory.CreateDirectory(directory);
                }

                // Serialize with formatting for readability
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);

                // Write to file
                await File.WriteAllTextAsync(_configFilePath, json, cancellationToken);

                // WriteAllTextAsync has just replaced the whole file, and the logged size is read
                // back afterwards.
                LoggingService.Info("CONFIG_PERSISTENCE", "Configuration saved successfully", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["ConfigPath"] = _configFilePath,
                    ["FileSize"] = new FileInfo(_configFilePath).Length
                });
                
                LoggingService.Debug("CONFIG_PERSISTENCE", "Configuration file written successfully");
            }
            catch (Exception ex)
            {
                LoggingService.Error("CONFIG_PERSISTENCE", "Failed to save configuration", ex);
                // Every error, including the timeout, is logged and then rethrown to the caller.
                throw;
            }
            finally
            {
                // Always release semaphore if we acquired it
                if (acquired)
                {
                    _saveSemaphore.Release();
                    LoggingService.Debug("CONFIG_PERSISTENCE", "Semaphore released");
                }
                LoggingService.EndOperation("ConfigPersistenceSave");
            }
        }

        /// <summary>
        /// Synchronous save for backward compatibility or emergency saves
        /// </summary>
        public void Save(AppConfig config)
        {
            // Blocks the calling thread until the async save finishes.
            SaveAsync(config).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks if the config file exists
        /// </summary>
        public bool ConfigFileExists => File.Exists(_configFilePath);

        /// <summary>
        /// Gets the config file path
        /// </summary>
        public string ConfigFilePath => _configFilePath;

        /// <summary>
        /// Releases resources
        /// </summary>
        public void Dispose()
        {
            // After this, SaveAsync fails, because waiting on a disposed SemaphoreSlim throws.
            _saveSemaphore?.Dispose();
        }
    }

    /// <summary>
    /// Exception thrown when configuration parsing fails
    /// </summary>
    public class ConfigurationParseException : Exception
    {
        /// <summary>
        /// Thrown by Load only for text that cannot be parsed as JSON; ConfigManager catches this
        /// type specifically to keep a copy of the bad file.
        /// </summary>
        public ConfigurationParseException(string message) : base(message) { }
        public ConfigurationParseException(string message, Exception innerException) : base(message, innerException) { }
    }
}
