/*
 * Holds the single application settings object and coordinates four helper services around it:
 * persistence reads and writes the JSON file, backup copies it before saves, auto-save raises save
 * requests after changes are marked dirty, and the file watcher reports outside edits. The static
 * constructor sets default paths only. The first read of Config, or an explicit Initialize call,
 * loads the file, builds and wires the services and starts watching and the auto-save timer. Every
 * save takes a backup, turns the watcher off, writes, marks the state clean and waits 100 ms
 * before turning the watcher back on, so the program's own write is not taken for an outside edit.
 * Outside edits reload the file under the shared lock, replace the settings object and raise
 * ConfigReloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ixteVia.Models;
using ConfigModel = ixteVia.Models.AppConfig;

namespace ixteVia.Services
{
    /// <summary>
    /// Facade for configuration management.
    /// Coordinates between specialized services for persistence, auto-save, and file watching.
    /// Maintains backward compatibility with existing code while delegating responsibilities.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Folder that holds config.json, log files, backups and screenshots. It is set by
        /// UpdateAppDataLocation, which also derives the two paths below from it.
        /// </summary>
        private static string _configDirectory = null;
        private static string _configFilePath = null;
        private static string _backupDirectory = null;
        /// <summary>
        /// The live settings object. It stays null until Initialize runs, and a reload replaces it
        /// whole, so references held elsewhere keep pointing at the older object.
        /// </summary>
        private static ConfigModel _config;
        /// <summary>
        /// Each service is created by InitializeServices with the paths current at that moment.
        /// They are null until initialization and again after DisposeAsync, which is why the
        /// methods below check them before use.
        /// </summary>
        private static ConfigPersistenceService _persistenceService;
        private static ConfigAutoSaveService _autoSaveService;
        private static ConfigFileWatcherService _fileWatcherService;
        private static ConfigBackupService _backupService;
        /// <summary>
        /// Guards Initialize and the swap of _config during a reload, so first-time setup and a
        /// reload never run at once.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Lets one save at a time run from its backup to its settled write: a backup copying
        /// config.json while another save writes it fails that write, or never ends under Mono.
        /// </summary>
        private static readonly SemaphoreSlim _saveGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Gets the current configuration instance
        /// </summary>
        public static AppConfig Config 
        { 
            get 
            { 
                // The first read triggers a full Initialize, which always leaves _config set (to
                // defaults if loading failed), so the getter never returns null.
                if (_config == null)
                {
                    Initialize();
                }
                return _config; 
            }
            // Only a reload uses the setter; it swaps the reference without copying or merging.
            private set { _config = value; }
        }

        /// <summary>
        /// Gets the configuration file path
        /// </summary>
        public static string ConfigFilePath => _configFilePath;

        /// <summary>
        /// Gets the configuration directory path
        /// </summary>
        public static string ConfigDirectory => _configDirectory;
        
        /// <summary>
        /// Event raised when configuration is reloaded from file
        /// </summary>
        public static event Action<ConfigModel> ConfigReloaded;

        // Static constructor to initialize paths only
        static ConfigManager()
        {
            // Only initialize paths, not the configuration or services
            UpdateAppDataLocation(null);
        }

        /// <summary>
        /// Initializes specialized services and wires them together
        /// </summary>
        private static void InitializeServices()
        {
            // The services capture their paths at construction, so this must run after the paths
            // are final. Calling it again creates a fresh set of services rather than updating the
            // existing ones.
            _persistenceService = new ConfigPersistenceService(_configFilePath);
            _autoSaveService = new ConfigAutoSaveService();
            _fileWatcherService = new ConfigFileWatcherService(_configDirectory, _configFilePath);
            _backupService = new ConfigBackupService(_configFilePath, _backupDirectory);
        }

        /// <summary>
        /// Wires up event handlers between services
        /// </summary>
        private static void WireUpServices()
        {
            // Connects the auto-save service's save requests to HandleAutoSaveRequest and the
            // watcher's change reports to HandleExternalChangeDetected; the null checks let it run
            // even if construction stopped partway.
            if (_autoSaveService != null)
            {
                _autoSaveService.SaveRequested += HandleAutoSaveRequest;
            }

            if (_fileWatcherService != null)
            {
                _fileWatcherService.ExternalChangeDetected += HandleExternalChangeDetected;
            }
        }

        /// <summary>
        /// Handles auto-save requests from the auto-save service
        /// </summary>
        private static async Task HandleAutoSaveRequest()
        {
            // Runs the same backup, watcher-off, write, mark-clean and settle sequence as
            // SaveAsync, but without its timeouts. Failures are logged and not rethrown, since no
            // caller waits for them.
            try
            {
                // If the settings or any needed service is missing, the request is dropped without
                // a message.
                if (_config != null && _persistenceService != null && _backupService != null)
                {
                    // One save at a time (see _saveGate); released in the finally below.
                    await _saveGate.WaitAsync();
                    // Create backup before saving
                    await _backupService.CreateBackupAsync();
                    
                    // Disable watcher temporarily to prevent self-triggering
                    bool wasWatcherEnabled = _fileWatcherService?.DisableWatcher() ?? false;
                    
                    // The finally restores the watcher to its earlier state even when the write
                    // fails, so a failed save cannot leave outside edits unobserved.
                    try
                    {
                        // Save the configuration
                        await _persistenceService.SaveAsync(_config);
                        
                        // Mark as clean after successful save
                        _autoSaveService?.MarkClean();
                        
                        // Give time for file system to settle before re-enabling watcher
                        await Task.Delay(100);
                    }
                    finally
                    {
                        // Re-enable the watcher after a delay
                        _fileWatcherService?.RestoreWatcher(wasWatcherEnabled);
                        _saveGate.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("CONFIG", "Failed to handle auto-save request", ex);
            }
        }

        /// <summary>
        /// Handles external file change notifications
        /// </summary>
        private static async Task HandleExternalChangeDetected()
        {
            // Check if this might be our own save using the auto-save service
            if (_autoSaveService == null || _persistenceService == null || _fileWatcherService == null)
            {
                // Before the services exist, or after DisposeAsync, change reports are ignored.
                return;
            }
                
            // Ignore if this change is likely from our own save
            if (!_autoSaveService.IsLikelyExternalChange(500))
            {
                // When the auto-save service, asked with 500, judges the change not to be
                // external, it is treated as this process's own write and skipped.
                LoggingService.Info("CONFIG_WATCHER", "Ignoring file change - likely our own save");
                return;
            }
            
            // The outside edit replaces the in-memory settings with the file's contents; a corrupt
            // file keeps the current settings (see ReloadConfigFromFileAsync).
            await ReloadConfigFromFileAsync();
        }

        /// <summary>
        /// Gets the app data directory (alias for ConfigDirectory for compatibility)
        /// </summary>
        public static string AppDataDirectory => _configDirectory;

        /// <summary>
        /// Updates the app data location and migrates files if needed
        /// </summary>
        public static async Task<bool> UpdateAppDataLocation(string newLocation)
        {
            // Any exception, including one from a partly finished move, is logged and returns
            // false. A custom folder that cannot be made changes nothing; after that, the path
            // fields keep their new values, and files already moved stay at the new location.
            try
            {
                // Kept so files can be moved out of the old folder below. On the call from the
                // static constructor it is null, and Directory.Exists(null) returns false, so
                // nothing is moved.
                var oldDirectory = _configDirectory;
                
                // Determine new paths
                if (string.IsNullOrWhiteSpace(newLocation))
                {
                    // Use default location
                    _configDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ixteVia"
                    );
                }
                else
                {
                    // A custom location is used as given, and config.json and the backups folder
                    // are placed directly inside it. Both are made before any path changes.
                    Directory.CreateDirectory(Path.Combine(newLocation, "backups"));
                    _configDirectory = newLocation;
                }

                // Stop file watching temporarily
                _fileWatcherService?.StopWatching();

                // Update file paths
                _configFilePath = Path.Combine(_configDirectory, "config.json");
                _backupDirectory = Path.Combine(_configDirectory, "backups");

                // Ensure new directory exists
                Directory.CreateDirectory(_configDirectory);
                // Both directories are created before anything is moved, so the moves have a
                // target; CreateDirectory does nothing when a directory already exists.
                Directory.CreateDirectory(_backupDirectory);

                // If we have existing config, migrate files
                if (_config != null && oldDirectory != _configDirectory && Directory.Exists(oldDirectory))
                {
                    // Move config file
                    var oldConfigFile = Path.Combine(oldDirectory, "config.json");
                    // Files are moved only when settings are already loaded and the folder string
                    // actually changed. A config.json already present at the destination wins, and
                    // the old one is left where it is.
                    if (File.Exists(oldConfigFile) && !File.Exists(_configFilePath))
                    {
                        File.Move(oldConfigFile, _configFilePath);
                    }

                    // Move logs
                    foreach (var logFile in Directory.GetFiles(oldDirectory, "*.log"))
                    {
                        var fileName = Path.GetFileName(logFile);
                        var newLogPath = Path.Combine(_configDirectory, fileName);
                        // Only top-level *.log files are moved. A file whose name is already taken
                        // at the destination stays in the old folder.
                        if (!File.Exists(newLogPath))
                        {
                            File.Move(logFile, newLogPath);
                        }
                    }

                    // Move backups
                    var oldBackupDir = Path.Combine(oldDirectory, "backups");
                    if (Directory.Exists(oldBackupDir))
                    {
                        foreach (var backupFile in Directory.GetFiles(oldBackupDir))
                        {
                            var fileName = Path.GetFileName(backupFile);
                            var newBackupPath = Path.Combine(_backupDirectory, fileName);
                            // Same rule as the logs: existing backup names at the destination are
                            // never overwritten.
                            if (!File.Exists(newBackupPath))
                            {
                                File.Move(backupFile, newBackupPath);
                            }
                        }
                    }

                    // Move screenshots
                    var oldScreenshotsDir = Path.Combine(oldDirectory, "screenshots");
                    if (Directory.Exists(oldScreenshotsDir))
                    {
                        var newScreenshotsDir = Path.Combine(_configDirectory, "screenshots");
                        // The screenshots folder is created at the new location only when the old
                        // one exists.
                        Directory.CreateDirectory(newScreenshotsDir);
                        
                        foreach (var screenshot in Directory.GetFiles(oldScreenshotsDir))
                        {
                            var fileName = Path.GetFileName(screenshot);
                            var newScreenshotPath = Path.Combine(newScreenshotsDir, fileName);
                            if (!File.Exists(newScreenshotPath))
                            {
                                File.Move(screenshot, newScreenshotPath);
                            }
                        }
                    }

                    // Update config with new location
                    if (_config != null)
                    {
                        // The default location is stored as null rather than as the resolved path,
                        // so the settings keep following LocalApplicationData. Initialize looks
                        // for this value in the config.json at the default location, written
                        // here whichever folder the move starts from.
                        _config.AppDataLocation = string.IsNullOrWhiteSpace(newLocation) ? null : newLocation;
                        await new ConfigPersistenceService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixteVia", "config.json")).SaveAsync(_config);
                    }
                }

                // Reinitialize specialized services with new paths
                if (_config != null)
                {
                    // The services are rebuilt only when settings are loaded. During Initialize,
                    // where _config is still null, only the paths change, and Initialize builds
                    // the services itself afterwards. The old watcher and persistence service are
                    // released. The old auto-save service is disposed once the new one is in place:
                    // its timer stops, and changes it still counts as unsaved are written at the
                    // new folder.
                    var oldAutoSaveService = _autoSaveService;
                    _fileWatcherService?.Dispose();
                    _persistenceService?.Dispose();
                    InitializeServices();
                    WireUpServices();
                    // Saved at the new folder too, so its config.json names the folder in use.
                    await SaveAsync();
                    await (oldAutoSaveService?.DisposeAsync() ?? Task.CompletedTask);
                    
                    // Restart file watching
                    _fileWatcherService?.StartWatching();
                    
                    // Start auto-save timer
                    _autoSaveService.StartAutoSaveTimer(_config);
                }

                LoggingService.Info("CONFIG", $"App data location updated to: {_configDirectory}");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.Error("CONFIG", "Failed to update app data location", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Initializes configuration synchronously (call this at app startup)
        /// </summary>
        public static void Initialize()
        {
            // Unlocked fast path for the common case of a repeated call.
            if (_config != null)
            {
                return;
            }
            
            lock (_lockObject)
            {
                // Second check inside the lock, so a thread that waited on the lock does not
                // initialize a second time.
                if (_config != null)
                {
                    return;
                }
                
                try
                {
                    // Check for custom app data location first (needs to happen before InitializeServices)
                    var defaultConfigPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ixteVia", 
                        "config.json"
                    );
                    
                    // The config.json at the default location acts as a pointer. When its
                    // AppDataLocation is set, every path is redirected before the services are
                    // created, and the file actually loaded is the one at that location.
                    if (File.Exists(defaultConfigPath))
                    {
                        try
                        {
                            var json = File.ReadAllText(defaultConfigPath);
                            var tempConfig = JsonConvert.DeserializeObject<ConfigModel>(json);
                            // With _config still null, UpdateAppDataLocation reaches no await, so
                            // Wait() returns at once and no files are moved. An unreadable pointer
                            // file is ignored and the default location stays.
                            if (tempConfig != null && !string.IsNullOrWhiteSpace(tempConfig.AppDataLocation))
                            {
                                // Use the custom location
                                UpdateAppDataLocation(tempConfig.AppDataLocation).Wait();
                                // The log, started in the default folder, follows.
                                LoggingService.UpdateLogPath();
                            }
                        }
                        catch
                        {
                            // If we can't read the default config, continue with default location
                        }
                    }
                    
                    // Initialize specialized services with potentially updated paths
                    InitializeServices();
                    
                    // Load configuration using new service
                    try
                    {
                        // Load returns defaults for a missing file or for most read errors, and
                        // throws ConfigurationParseException only for malformed JSON. In that case
                        // the bad file is copied aside and defaults are used. Handlers are wired
                        // before the watcher and the timer start, so no early report arrives
                        // without a subscriber.
                        _config = _persistenceService.Load();
                    }
                    catch (ConfigurationParseException ex)
                    {
                        LoggingService.Error("CONFIG", "Configuration file is corrupted, creating backup and using defaults", ex);
                        
                        // Backup corrupted config for analysis
                        _backupService.BackupCorruptedConfig();
                        
                        // Use default config
                        _config = new ConfigModel();
                    }
                    
                    // Wire up event handlers between services
                    WireUpServices();
                    
                    // Start file watcher
                    _fileWatcherService.StartWatching();
                    
                    // Start auto-save timer
                    _autoSaveService.StartAutoSaveTimer(_config);
                    
                    LoggingService.Info("CONFIG", "ConfigManager initialized successfully");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged as critical and still leaves a default settings
                    // object, so Config never returns null; services built before the failure stay
                    // as they are.
                    LoggingService.Critical("CONFIG", "Failed to initialize ConfigManager", ex);
                    
                    // Ensure we have at least a default config
                    if (_config == null)
                    {
                        _config = new ConfigModel();
                    }
                }
            }
        }
        
        /// <summary>
        /// Reload configuration from file (used by file watcher)
        /// </summary>
        public static async Task ReloadConfigFromFileAsync()
        {
            // Yields first, so the caller, such as the watcher's change handler, gets control back
            // before the file is read.
            await Task.Yield(); // Make it async
            
            try
            {
                LoggingService.Info("CONFIG", "External change detected, reloading configuration...");
                
                // Reload configuration using persistence service
                LoggingService.Info("CONFIG", "Reloading configuration...");
                ConfigModel newConfig;
                
                // The load and the swap happen under the same lock as Initialize. The watcher is
                // off meanwhile, so activity during the reload is not reported as another change.
                lock (_lockObject)
                {
                    // Disable watcher while we're reloading/backing up
                    bool wasWatcherEnabled = _fileWatcherService?.DisableWatcher() ?? false;
                    
                    try
                    {
                        // Load new configuration
                        try
                        {
                            // Load returns a fresh default object when the file is missing or
                            // fails for a reason other than JSON, so in those cases the reload
                            // replaces the current settings with defaults.
                            newConfig = _persistenceService.Load(ignoreBackup: true);
                            LoggingService.Info("CONFIG", "New configuration loaded successfully");

                            // Update the configuration
                            Config = newConfig;
                        }
                        catch (ConfigurationParseException ex)
                        {
                            // Malformed JSON keeps the current settings. The return still passes
                            // through the finally that restores the watcher, and ConfigReloaded is
                            // not raised.
                            LoggingService.Error("CONFIG", "Configuration file is corrupted during reload, using current config", ex);
                            
                            // Backup corrupted config for analysis
                            _backupService?.BackupCorruptedConfig();
                            
                            // Keep using current config if reload fails
                            return;
                        }
                    }
                    finally
                    {
                        // Re-enable the watcher
                        _fileWatcherService?.RestoreWatcher(wasWatcherEnabled);
                    }
                }

                // Listeners are notified only after a successful swap and after the lock is
                // released. They receive the new object, which Config now also returns.
                LoggingService.Info("CONFIG", "Configuration reload completed");

                // Notify listeners
                ConfigReloaded?.Invoke(newConfig);

                LoggingService.Info("CONFIG", "Configuration reloaded successfully");
            }
            catch (Exception ex)
            {
                // Errors are logged and never thrown, because the usual caller is the watcher's
                // handler.
                LoggingService.Error("CONFIG", "Failed to reload configuration from file", ex);
            }
        }

        /// <summary>
        /// Force a configuration refresh (public interface)
        /// </summary>
        public static async Task RefreshConfigAsync()
        {
            // Same as a watcher-triggered reload, but without the check that skips changes the
            // program made itself.
            await ReloadConfigFromFileAsync();
        }

        /// <summary>
        /// Check if config file has changed on disk (no-op - FileSystemWatcher handles this)
        /// </summary>
        public static bool IsConfigFileModifiedExternally()
        {
            // File watching is handled by FileSystemWatcher
            // Keeping for backward compatibility
            return false;
        }

        /// <summary>
        /// Saves the configuration to disk with optimized performance
        /// </summary>
        public static async Task SaveAsync()
        {
            if (_config == null || _persistenceService == null || _backupService == null)
            {
                LoggingService.Warning("CONFIG", "Cannot save - services not initialized");
                // Before Initialize or after DisposeAsync this only logs a warning and returns, so
                // callers get no error.
                return;
            }

            LoggingService.Debug("SAVE_CONFIG", $"=== SaveAsync START - Thread: {Thread.CurrentThread.ManagedThreadId} ===");
            LoggingService.Debug("SAVE_CONFIG", "Preparing to save configuration");

            // One save at a time (see _saveGate); released in the finally below.
            await _saveGate.WaitAsync();
            try
            {
                // Start operation timer
                LoggingService.StartOperation("ConfigSave");
                LoggingService.Info("CONFIG", "Saving configuration to disk");
                
                // Create backup using backup service (with timeout)
                var backupTask = _backupService.CreateBackupAsync();
                // The backup gets 2 seconds. WhenAny does not cancel it, and a failed backup also
                // counts as finished with its exception unobserved here, so the write goes ahead
                // either way.
                if (await Task.WhenAny(backupTask, Task.Delay(2000)) != backupTask)
                {
                    LoggingService.Warning("SAVE_CONFIG", "Backup creation timed out, proceeding without backup");
                }

                // Use ConfigPersistenceService to save - everything uses direct file I/O
                bool wasWatcherEnabled = _fileWatcherService?.DisableWatcher() ?? false;
                // The 5-second token covers both the wait for the persistence service's lock and
                // the write itself. Running out surfaces as an exception, which the catch below
                // handles.
                try
                {
                    // Add timeout to prevent freezing
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        await _persistenceService.SaveAsync(_config, cts.Token);
                        
                        // Mark as clean in auto-save service
                        _autoSaveService?.MarkClean();
                        
                        // FileInfo is read after the write, so the logged size is that of the new
                        // file.
                        LoggingService.Info("CONFIG", "Configuration saved successfully", new Dictionary<string, object>
                        {
                            ["ConfigPath"] = _configFilePath,
                            ["FileSize"] = new FileInfo(_configFilePath).Length
                        });
                        
                        // The 100 ms pause sits inside the try, before the finally restores the
                        // watcher, so the file-system change events for this write arrive while
                        // watching is still off.
                        LoggingService.Debug("SAVE_CONFIG", "Configuration successfully written to disk");
                        
                        // Give time for file system to settle before re-enabling watcher
                        await Task.Delay(100);
                    }
                }
                finally
                {
                    // Re-enable the watcher after a delay
                    _fileWatcherService?.RestoreWatcher(wasWatcherEnabled);
                }
            }
            catch (Exception ex)
            {
                // Unlike the auto-save path, failures are rethrown so explicit callers learn that
                // nothing was written; the operation timer is ended either way.
                LoggingService.Error("CONFIG", "Failed to save configuration", ex);
                throw;
            }
            finally
            {
                // End operation timer
                LoggingService.EndOperation("ConfigSave");
                _saveGate.Release();
            }
        }

        /// <summary>
        /// Synchronous save (for compatibility and emergency saves)
        /// </summary>
        public static void Save()
        {
            // Blocks the calling thread until SaveAsync finishes and rethrows its exception.
            SaveAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Marks the configuration as dirty and schedules an auto-save
        /// </summary>
        internal static void MarkDirty(string? changeDescription = null)
        {
            // Before Initialize has built the auto-save service, the change is not recorded. After
            // that, the auto-save service decides when to raise the save request handled by
            // HandleAutoSaveRequest.
            _autoSaveService?.MarkDirty(changeDescription);
        }
        
        /// <summary>
        /// Forces an immediate save if the configuration is dirty
        /// </summary>
        public static async Task<bool> SaveIfDirtyAsync()
        {
            // Returns false when no auto-save service exists; otherwise it passes on what that
            // service reports.
            return await (_autoSaveService?.SaveIfDirtyAsync() ?? Task.FromResult(false));
        }
        
        /// <summary>
        /// Synchronous version of SaveIfDirty (for backward compatibility)
        /// </summary>
        public static bool SaveIfDirty()
        {
            // Blocks the calling thread on the async version.
            return SaveIfDirtyAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ensures all changes are saved (call before closing application)
        /// </summary>
        public static async Task EnsureSavedAsync()
        {
            // Does nothing before initialization or after disposal.
            if (_autoSaveService != null)
            {
                await _autoSaveService.EnsureSavedAsync();
            }
        }
        
        /// <summary>
        /// Synchronous version of EnsureSaved (for backward compatibility)
        /// </summary>
        public static void EnsureSaved()
        {
            EnsureSavedAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets the list of recent configuration changes
        /// </summary>
        public static IEnumerable<string> GetRecentChanges()
        {
            // Returns an empty sequence rather than null when the services are missing.
            return _autoSaveService?.GetRecentChanges() ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Helper method to update device settings and mark config as dirty
        /// </summary>
        public static void UpdateDeviceSettings(string deviceIp, Action<DeviceSettings> updateAction, string? changeDescription = null)
        {
            // Reading Config may run Initialize. A missing device entry is created and stored
            // before updateAction runs, so the action's changes land in the stored entry.
            var deviceSettings = Config.DeviceSettings.TryGetValue(deviceIp, out var existing) 
                ? existing 
                : new DeviceSettings();
            
            if (!Config.DeviceSettings.ContainsKey(deviceIp))
            {
                Config.DeviceSettings[deviceIp] = deviceSettings;
            }

            updateAction(deviceSettings);
            // The default description ends with the deviceIp passed in.
            MarkDirty(changeDescription ?? $"Updated settings for device {deviceIp}");
        }

        /// <summary>
        /// Updates a configuration value and marks as dirty
        /// </summary>
        public static void UpdateConfig(Action<ConfigModel> updateAction, string? changeDescription = null)
        {
            // The action edits the live settings in place; MarkDirty then leaves the write to the
            // auto-save service.
            updateAction(Config);
            MarkDirty(changeDescription ?? "Configuration updated");
        }
        
        /// <summary>
        /// Cleans up configuration entries for sources that no longer exist on the device
        /// This prevents old source identifiers from accumulating and causing state confusion
        /// </summary>
        public static void CleanupInvalidSourceEntries(List<Source> currentSources, string? deviceIp = null)
        {
            // Returns on a null list. The Config check never triggers, because the getter runs
            // Initialize and never returns null.
            if (Config == null || currentSources == null)
            {
                return;
            }
            
            // Worked example: current IDs {A, B}, friendly names {A, C}, hidden [C, D],
            // identifiers {A, C}. The passes below remove C from the names (1), C and D from the
            // hidden list (2) and C from the identifiers (1), so cleanupCount is 4. B then gets a
            // new identifier (or C's name, hidden flag and identifier, if C's identifier names B's
            // device and type), and the dirty note reads "Cleaned up 4 invalid source entries".
            var currentSourceIds = currentSources.Select(s => s.SourceId).ToHashSet();
            var cleanupCount = 0;
            // Copies taken before the passes below remove stale entries, so that the migration
            // at the end can still move them to a source that came back with a new ID.
            var oldFriendlyNames = new Dictionary<string, string>(Config.SourceFriendlyNames);
            var oldHiddenSources = Config.HiddenSources.ToList();
            var oldIdentifiers = new Dictionary<string, SourceIdentifier>(Config.SourceIdentifiers);
            
            // Find source IDs in config that don't exist in current sources
            
            // Clean SourceFriendlyNames
            var invalidFriendlyNameKeys = Config.SourceFriendlyNames.Keys
                .Where(sourceId => !currentSourceIds.Contains(sourceId))
                .ToList();
                
            // The keys are first collected into a list, because removing from a dictionary while
            // enumerating its keys throws.
            foreach (var key in invalidFriendlyNameKeys)
            {
                Config.SourceFriendlyNames.Remove(key);
                cleanupCount++;
            }
            
            // Clean HiddenSources
            var invalidHiddenKeys = Config.HiddenSources
                .Where(sourceId => !currentSourceIds.Contains(sourceId))
                .ToList();
                
            Config.HiddenSources.RemoveAll(sourceId => !currentSourceIds.Contains(sourceId));
            // Stale hidden entries are counted before RemoveAll runs, and a stale ID listed twice
            // counts twice.
            cleanupCount += invalidHiddenKeys.Count;

            // Clean SourceIdentifiers
            var invalidIdKeys = Config.SourceIdentifiers.Keys
                .Where(sourceId => !currentSourceIds.Contains(sourceId))
                .ToList();
                
            foreach (var key in invalidIdKeys)
            {
                Config.SourceIdentifiers.Remove(key);
                cleanupCount++;
            }
            
            // Try to migrate remaining entries to the new source ID
            foreach (var source in currentSources)
            {
                // Find config entries with the same device/type but different ID
                var oldIds = oldFriendlyNames.Keys
                    .Where(oldId => oldId != source.SourceId && !currentSourceIds.Contains(oldId))
                    .ToList();
                    
                foreach (var oldId in oldIds)
                {
                    // An old entry moves to the current source's ID only if its identifier records
                    // the same DeviceId and SourceType. The friendly name, the hidden flag and the
                    // identifier then all move, and the old keys leave the copies, so an entry
                    // moves once.
                    if (oldIdentifiers.TryGetValue(oldId, out var oldIdentifier) &&
                        oldIdentifier.DeviceId == source.DeviceId &&
                        oldIdentifier.SourceType == source.Type)
                    {
                        // Transfer all config to the new ID
                        if (oldFriendlyNames.TryGetValue(oldId, out var friendlyName))
                        {
                            Config.SourceFriendlyNames[source.SourceId] = friendlyName;
                            oldFriendlyNames.Remove(oldId);
                        }
                        
                        if (oldHiddenSources.Contains(oldId))
                        {
                            Config.HiddenSources.Add(source.SourceId);
                            oldHiddenSources.Remove(oldId);
                        }
                        
                        // Update the identifier with new ID
                        Config.SourceIdentifiers[source.SourceId] = oldIdentifier;
                        oldIdentifiers.Remove(oldId);
                    }
                }
            
                // Ensure the current source has an identifier
                if (!Config.SourceIdentifiers.ContainsKey(source.SourceId))
                {
                    // Every current source without an identifier gets one, with FirstSeen and
                    // LastSeen both set to now and DeviceIp taken from the argument, which may be
                    // null.
                    Config.SourceIdentifiers[source.SourceId] = new SourceIdentifier
                    {
                        SourceId = source.SourceId,
                        DeviceId = source.DeviceId,
                        SourceType = source.Type,
                        DeviceIp = deviceIp,
                        FirstSeen = DateTime.Now,
                        LastSeen = DateTime.Now,
                        LastSourceId = source.SourceId
                    };
                }
            }
            
            // Only removals are counted, so a call that only adds identifiers marks nothing dirty.
            if (cleanupCount > 0)
            {
                MarkDirty($"Cleaned up {cleanupCount} invalid source entries");
            }
        }

        /// <summary>
        /// Cleanup and dispose all services
        /// </summary>
        public static async Task DisposeAsync()
        {
            if (_autoSaveService != null)
            {
                // The auto-save service is disposed first, while the persistence and watcher
                // services that its save requests rely on still exist.
                await _autoSaveService.DisposeAsync();
                _autoSaveService = null;
            }

            _fileWatcherService?.Dispose();
            _fileWatcherService = null;

            _persistenceService?.Dispose();
            _persistenceService = null;

            // With these fields null, later SaveAsync and MarkDirty calls return without doing
            // anything. _config is kept, so Config does not run Initialize again.
            _backupService = null;

            LoggingService.Info("CONFIG", "ConfigManager disposed");
        }

        /// <summary>
        /// Synchronous dispose (for backward compatibility)
        /// </summary>
        public static void Dispose()
        {
            // Blocks the calling thread on DisposeAsync.
            DisposeAsync().GetAwaiter().GetResult();
        }
    }
}
