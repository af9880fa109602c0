/*
 * Tracks unsaved settings changes for ConfigManager and asks for a save when some are pending.
 * MarkDirty records a change; every AUTO_SAVE_INTERVAL_SECONDS a System.Threading.Timer raises
 * SaveRequested if the settings are dirty, and ConfigManager's handler writes the file and calls
 * MarkClean. The handlers run on pool threads and are awaited with ConfigureAwait(false), so
 * callers that block on SaveIfDirtyAsync or EnsureSavedAsync from the UI thread cannot deadlock.
 * MarkClean also stamps the save time that IsLikelyExternalChange compares against, so the file
 * watcher can tell the program's own write from an outside edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Raises save requests for dirty configuration on a timer and on demand
    /// </summary>
    public class ConfigAutoSaveService
    {
        private const int MAX_RECENT_CHANGES = 20;

        private readonly object _stateLock = new object();
        private readonly List<string> _recentChanges = new List<string>();
        private readonly SemaphoreSlim _saveGate = new SemaphoreSlim(1, 1);
        private Timer _timer;
        private AppConfig _config;
        private bool _isDirty;
        private DateTime _lastSaveUtc = DateTime.MinValue;

        /// <summary>
        /// Raised when dirty settings should be written; the handler is expected to call MarkClean.
        /// </summary>
        public event Func<Task> SaveRequested;

        /// <summary>
        /// Starts the periodic check for the given settings object
        /// </summary>
        public void StartAutoSaveTimer(AppConfig config)
        {
            _config = config;
            if (!AppConstants.ConfigDefaults.ENABLE_AUTO_SAVE)
            {
                return;
            }

            var interval = TimeSpan.FromSeconds(AppConstants.ConfigDefaults.AUTO_SAVE_INTERVAL_SECONDS);
            _timer?.Dispose();
            _timer = new Timer(_ => OnTimerTick(), null, interval, interval);
        }

        private async void OnTimerTick()
        {
            try
            {
                await SaveIfDirtyAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingService.Error("CONFIG_AUTOSAVE", "Auto-save failed", ex);
            }
        }

        /// <summary>
        /// Records a change that still has to be saved
        /// </summary>
        public void MarkDirty(string? changeDescription = null)
        {
            lock (_stateLock)
            {
                _isDirty = true;
                _recentChanges.Add($"{DateTime.Now:HH:mm:ss} {changeDescription ?? "Configuration changed"}");
                if (_recentChanges.Count > MAX_RECENT_CHANGES)
                {
                    _recentChanges.RemoveAt(0);
                }
            }
            LoggingService.Debug("CONFIG_AUTOSAVE", $"Configuration marked dirty: {changeDescription}");
        }

        /// <summary>
        /// Records that the settings were just written
        /// </summary>
        public void MarkClean()
        {
            lock (_stateLock)
            {
                _isDirty = false;
                _lastSaveUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// False when the program itself saved within the last thresholdMs milliseconds
        /// </summary>
        public bool IsLikelyExternalChange(int thresholdMs)
        {
            lock (_stateLock)
            {
                return (DateTime.UtcNow - _lastSaveUtc).TotalMilliseconds > thresholdMs;
            }
        }

        /// <summary>
        /// Raises SaveRequested when changes are pending; returns whether a save was requested
        /// </summary>
        public async Task<bool> SaveIfDirtyAsync()
        {
            await _saveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_stateLock)
                {
                    if (!_isDirty)
                    {
                        return false;
                    }
                }

                var handlers = SaveRequested;
                if (handlers == null)
                {
                    return false;
                }

                foreach (Func<Task> handler in handlers.GetInvocationList())
                {
                    // Started on a pool thread so no continuation needs the caller's context.
                    await Task.Run(handler).ConfigureAwait(false);
                }
                return true;
            }
            finally
            {
                _saveGate.Release();
            }
        }

        /// <summary>
        /// Saves pending changes, if any
        /// </summary>
        public async Task EnsureSavedAsync()
        {
            await SaveIfDirtyAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Descriptions of the latest changes, oldest first
        /// </summary>
        public IEnumerable<string> GetRecentChanges()
        {
            lock (_stateLock)
            {
                return _recentChanges.ToList();
            }
        }

        /// <summary>
        /// Stops the timer and saves what is still pending
        /// </summary>
        public async Task DisposeAsync()
        {
            _timer?.Dispose();
            _timer = null;
            await EnsureSavedAsync().ConfigureAwait(false);
        }
    }
}
