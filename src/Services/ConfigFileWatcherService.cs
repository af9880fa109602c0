/*
 * Watches config.json for edits made outside the program and reports them to ConfigManager
 * through ExternalChangeDetected. Bursts of file-system events are collapsed: each event restarts
 * a CONFIG_RELOAD_DEBOUNCE_MS timer, and the report is raised once the file has been quiet that
 * long. DisableWatcher and RestoreWatcher bracket the program's own writes so they are not
 * reported; DisableWatcher returns the earlier state for RestoreWatcher to put back.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Reports outside changes to the configuration file
    /// </summary>
    public class ConfigFileWatcherService
    {
        private readonly string _configDirectory;
        private readonly string _configFilePath;
        private readonly object _lock = new object();
        private FileSystemWatcher _watcher;
        private Timer _debounceTimer;
        private int _writesInProgress;
        private bool _enabledBeforeWrites;

        /// <summary>
        /// Raised once per burst of outside changes
        /// </summary>
        public event Func<Task> ExternalChangeDetected;

        public ConfigFileWatcherService(string configDirectory, string configFilePath)
        {
            _configDirectory = configDirectory;
            _configFilePath = configFilePath;
        }

        public void StartWatching()
        {
            lock (_lock)
            {
                try
                {
                    if (_watcher == null)
                    {
                        Directory.CreateDirectory(_configDirectory);
                        _watcher = new FileSystemWatcher(_configDirectory, Path.GetFileName(_configFilePath))
                        {
                            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName
                        };
                        _watcher.Changed += OnFileEvent;
                        _watcher.Created += OnFileEvent;
                        _watcher.Renamed += OnFileEvent;
                    }
                    _watcher.EnableRaisingEvents = true;
                    LoggingService.Debug("CONFIG_WATCHER", $"Watching {_configFilePath}");
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("CONFIG_WATCHER", "Could not start watching the configuration file", ex);
                }
            }
        }

        public void StopWatching()
        {
            lock (_lock)
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                }
            }
        }

        /// <summary>
        /// Turns reporting off and returns whether it was on. Overlapping writes (saves that are
        /// not awaited) share the state seen by the first, so the last to finish puts it back.
        /// </summary>
        public bool DisableWatcher()
        {
            lock (_lock)
            {
                if (_writesInProgress++ == 0)
                {
                    _enabledBeforeWrites = _watcher?.EnableRaisingEvents ?? false;
                }
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                }
                return _enabledBeforeWrites;
            }
        }

        /// <summary>
        /// Puts back the state DisableWatcher returned once no other write is in progress
        /// </summary>
        public void RestoreWatcher(bool wasEnabled)
        {
            lock (_lock)
            {
                if (_writesInProgress > 0 && --_writesInProgress > 0)
                {
                    return;
                }
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = wasEnabled;
                }
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                if (_watcher == null)
                {
                    return;
                }
                _debounceTimer ??= new Timer(_ => RaiseChange(), null, Timeout.Infinite, Timeout.Infinite);
                _debounceTimer.Change(AppConstants.CONFIG_RELOAD_DEBOUNCE_MS, Timeout.Infinite);
            }
        }

        private async void RaiseChange()
        {
            try
            {
                var handler = ExternalChangeDetected;
                if (handler != null)
                {
                    await handler().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error("CONFIG_WATCHER", "Error handling configuration file change", ex);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                _watcher?.Dispose();
                _watcher = null;
            }
        }
    }
}
