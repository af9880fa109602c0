/*
 * Records application messages through a static logger. Each public helper funnels into Log, which
 * filters by the enabled flag and minimum level, appends the entry to a 500-entry in-memory
 * history, raises OnLog for live viewers, and then appends a formatted line to a
 * per-day file. When file writes fail, they are counted and the lines are held in a bounded memory
 * cache; that cache is written out once writes succeed again or on Flush, and disk-full entries
 * are also copied to a temp file. The metrics helpers share process baselines, so each call
 * reports the change in memory and handles since the previous metrics call. UpdateLogPath should
 * run again after configuration loads, and Shutdown before exit writes out what is pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Centralized logging service for the application
    /// </summary>
    public static class LoggingService
    {
        #region Private Fields

        /// <summary>
        /// Log writes each entry at once and does not queue it, so Flush finds this empty.
        /// </summary>
        private static readonly ConcurrentQueue<LogEntry> _logQueue = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Oldest-first history for viewers and GetAll; Log trims it to 500 entries, and every
        /// access holds _lock.
        /// </summary>
        private static readonly List<LogEntry> _logHistory = new List<LogEntry>();
        /// <summary>
        /// Guards _logHistory and _failedLogCache, which are plain collections reached from several
        /// threads.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Log drops any entry whose level compares below this, so the order of the LogLevel enum
        /// decides which levels pass.
        /// </summary>
        private static LogLevel _minLevel = LogLevel.Info;
        private static bool _isEnabled = true;
        private static string _logFilePath = "";
        /// <summary>
        /// Keyed by operation name, so two operations timed at once need distinct names.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Stopwatch> _operations = new ConcurrentDictionary<string, Stopwatch>();
        /// <summary>
        /// Counts consecutive write failures; HandleLogFailure increments it and a successful
        /// append resets it to zero. Together with _lastWriteFailure it drives the 30-second skip
        /// window and the draining of cached lines.
        /// </summary>
        private static int _writeFailureCount = 0;
        private static DateTime _lastWriteFailure = DateTime.MinValue;
        /// <summary>
        /// The 100 is only the initial capacity; CacheFailedLog enforces the limit itself.
        /// </summary>
        private static readonly Queue<string> _failedLogCache = new Queue<string>(100);
        /// <summary>
        /// One Process object is reused by the metrics methods, which call Refresh first because
        /// Process keeps the values it read earlier.
        /// </summary>
        private static readonly Process _currentProcess = Process.GetCurrentProcess();
        /// <summary>
        /// These baselines are shared by LogPerformanceMetrics and LogPollingMetrics, so each delta
        /// is relative to whichever of the two ran last. They start at zero and MinValue, so the
        /// first call reports the whole working set as its delta.
        /// </summary>
        private static long _lastMemoryUsage = 0;
        private static int _lastHandleCount = 0;
        private static DateTime _lastPerformanceLog = DateTime.MinValue;

        #endregion

        #region Public Events

        /// <summary>
        /// Event triggered when a new log entry is written
        /// </summary>
        public static event Action<LogEntry>? OnLog;

        #endregion

        #region Constructor

        /// <summary>
        /// Runs once before the first member access, so a path exists even if something logs before
        /// configuration loads; an exception thrown here surfaces as TypeInitializationException on
        /// every later use.
        /// </summary>
        static LoggingService()
        {
            UpdateLogPath();
        }

        #endregion

        #region Configuration Methods

        /// <summary>
        /// Updates the log path based on current config (call this after config is loaded)
        /// </summary>
        public static void UpdateLogPath()
        {
            // Use ConfigManager app data directory to ensure consistency
            var appDataPath = ConfigManager.AppDataDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ixteVia"
            );

            // CreateDirectory does nothing if the folder exists; it must run before the first
            // AppendAllText, which does not create missing folders.
            Directory.CreateDirectory(appDataPath);
            // The date is fixed when this runs, so a process still running after midnight keeps
            // appending to the earlier day's file until UpdateLogPath is called again.
            _logFilePath = Path.Combine(appDataPath, $"app-{DateTime.Now:yyyy-MM-dd}.log");
        }
        private static Label? _statusLabel;
        /// <summary>
        /// The startup message goes through the normal filters, so it is dropped if logging is
        /// disabled or the minimum level is above Info.
        /// </summary>
        public static void Initialize(Label? statusLabel = null)
        {
            _statusLabel = statusLabel;
            Info("LOGGING", "Logging service initialized", new Dictionary<string, object>
            {
                { "LogFilePath", _logFilePath },
                { "MinimumLevel", _minLevel.ToString() }
            });
        }

        /// <summary>
        /// Sets the minimum log level to record
        /// </summary>
        public static void SetMinimumLogLevel(LogLevel level)
        {
            // Takes effect on the next Log call; entries already recorded are untouched.
            _minLevel = level;
        }

        /// <summary>
        /// Enables or disables logging
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            // The flag is set before the notice is logged so that the notice passes Log's enabled
            // check; disabling logs nothing because Log returns at once.
            _isEnabled = enabled;
            if (enabled)
            {
                Info("LOGGING", "Logging has been enabled");
            }
        }

        #endregion

        #region Public Logging Methods

        /// <summary>
        /// Info, Debug and Verbose carry no exception; Warning, Error and Critical accept one,
        /// whose ToString text is stored on the entry and written after the file line.
        /// </summary>
        public static void Info(string category, string message, Dictionary<string, object>? properties = null)
        {
            Log(LogLevel.Info, category, message, null, properties);
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        public static void Warning(string category, string message, Exception? ex = null, Dictionary<string, object>? properties = null)
        {
            Log(LogLevel.Warning, category, message, ex, properties);
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        public static void Error(string category, string message, Exception? ex = null, Dictionary<string, object>? properties = null)
        {
            Log(LogLevel.Error, category, message, ex, properties);
        }

        /// <summary>
        /// Logs a debug message (only when debug level is enabled)
        /// </summary>
        public static void Debug(string category, string message, Dictionary<string, object>? properties = null)
        {
            Log(LogLevel.Debug, category, message, null, properties);
        }

        /// <summary>
        /// Logs a verbose message
        /// </summary>
        public static void Verbose(string category, string message, Dictionary<string, object>? properties = null)
        {
            Log(LogLevel.Verbose, category, message, null, properties);
        }

        /// <summary>
        /// Logs a critical message
        /// </summary>
        public static void Critical(string category, string message, Exception? ex = null, Dictionary<string, object>? properties = null)
        {
            Log(LogLevel.Critical, category, message, ex, properties);
        }

        /// <summary>
        /// Logs an exception with context
        /// </summary>
        public static void LogException(Exception ex, string category, string message, Dictionary<string, object>? properties = null)
        {
            // The exception message is appended to the caller's text: "Connect failed" with an
            // exception saying "Timeout" gives "Connect failed: Timeout", and the full exception
            // text is stored as well.
            Error(category, $"{message}: {ex.Message}", ex, properties);
        }

        /// <summary>
        /// Logs HTTP request details
        /// </summary>
        public static void LogHttpRequest(string method, string url, int statusCode, TimeSpan duration, Dictionary<string, object>? properties = null)
        {
            // F0 rounds the duration to whole milliseconds in the message, while DurationMs keeps
            // the unrounded value.
            var message = $"HTTP {method} to {url} completed in {duration.TotalMilliseconds:F0}ms with status {statusCode}";
            // A dictionary passed by the caller is reused rather than copied, so the four keys
            // below are added to, or overwrite keys in, the caller's own dictionary.
            var props = properties ?? new Dictionary<string, object>();
            props["Method"] = method;
            props["Url"] = url;
            props["StatusCode"] = statusCode;
            props["DurationMs"] = duration.TotalMilliseconds;

            // Logged at Debug, so these lines appear only when the minimum level admits Debug.
            Debug("HTTP", message, props);
        }

        /// <summary>
        /// Starts tracking an operation
        /// </summary>
        public static void StartOperation(string operationName)
        {
            // Calling this again with the same name replaces the stopwatch and restarts the clock.
            _operations[operationName] = Stopwatch.StartNew();
        }

        /// <summary>
        /// Ends tracking an operation and logs the elapsed time
        /// </summary>
        public static void EndOperation(string operationName)
        {
            // TryRemove pairs each start with at most one end; an end with no pending start, or a
            // second end, logs nothing.
            if (_operations.TryRemove(operationName, out var stopwatch))
            {
                stopwatch.Stop();
                // The category is the upper-cased name, so "loadConfig" gives "LOADCONFIG".
                // Duration is in whole milliseconds, and the line is recorded only if the minimum
                // level admits Verbose.
                Verbose(operationName.ToUpper(), $"{operationName} completed", new Dictionary<string, object>
                {
                    { "Duration", stopwatch.ElapsedMilliseconds }
                });
            }
        }

        /// <summary>
        /// Logs memory usage and performance metrics
        /// </summary>
        public static void LogPerformanceMetrics(string category, string operation, TimeSpan? duration = null, Dictionary<string, object>? additionalProperties = null)
        {
            try
            {
                _currentProcess.Refresh();
                
                // These variables hold bytes; the dictionary divides by 1024 twice and rounds to
                // two places, so 157286400 bytes gives 150.
                var workingSetBytes = _currentProcess.WorkingSet64;
                var privateMemoryBytes = _currentProcess.PrivateMemorySize64;
                var handleCount = _currentProcess.HandleCount;
                var threadCount = _currentProcess.Threads.Count;
                
                // Deltas are negative when memory or handles dropped since the previous metrics
                // call.
                var memoryDelta = workingSetBytes - _lastMemoryUsage;
                var handleDelta = handleCount - _lastHandleCount;

                var properties = new Dictionary<string, object>
                {
                    { "Operation", operation },
                    { "WorkingSetMB", Math.Round((double)workingSetBytes / 1024.0 / 1024.0, 2) },
                    { "PrivateMemoryMB", Math.Round((double)privateMemoryBytes / 1024.0 / 1024.0, 2) },
                    { "MemoryDeltaMB", Math.Round((double)memoryDelta / 1024.0 / 1024.0, 2) },
                    { "HandleCount", handleCount },
                    { "HandleDelta", handleDelta },
                    { "ThreadCount", threadCount },
                    { "GCTotalMemoryMB", Math.Round((double)GC.GetTotalMemory(false) / 1024.0 / 1024.0, 2) }
                };

                if (duration.HasValue)
                {
                    properties["DurationMs"] = Math.Round(duration.Value.TotalMilliseconds, 2);
                }

                if (additionalProperties != null)
                {
                    foreach (var prop in additionalProperties)
                    {
                        // Caller properties are applied last, so a caller key such as "Operation"
                        // overwrites the built-in value.
                        properties[prop.Key] = prop.Value;
                    }
                }

                // A category of "network" becomes "PERF_NETWORK"; the baselines below update
                // whether or not Debug passes the level filter.
                Debug($"PERF_{category.ToUpper()}", $"Performance metrics for {operation}", properties);

                // Update tracking variables
                _lastMemoryUsage = workingSetBytes;
                _lastHandleCount = handleCount;
                _lastPerformanceLog = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Any failure while reading process data ends here, and the baselines stay
                // unchanged.
                Warning("PERF", $"Failed to collect performance metrics", ex);
            }
        }

        /// <summary>
        /// Logs network polling performance metrics
        /// </summary>
        public static void LogPollingMetrics(string deviceIp, int deviceCount, TimeSpan pollingInterval)
        {
            try
            {
                _currentProcess.Refresh();
                
                var workingSetBytes = _currentProcess.WorkingSet64;
                var memoryDelta = workingSetBytes - _lastMemoryUsage;
                // On the first metrics call _lastPerformanceLog is MinValue, so this span is very
                // large and the trend comes out near zero.
                var timeSinceLastLog = DateTime.Now - _lastPerformanceLog;

                // MemoryTrendMBPerMin divides the delta by the minutes elapsed, so a 10 MB rise
                // over 2 minutes gives 5; the zero guard avoids dividing by zero when no time has
                // passed.
                var properties = new Dictionary<string, object>
                {
                    { "DeviceIP", deviceIp },
                    { "DeviceCount", deviceCount },
                    { "PollingIntervalSeconds", pollingInterval.TotalSeconds },
                    { "WorkingSetMB", Math.Round((double)workingSetBytes / 1024.0 / 1024.0, 2) },
                    { "MemoryDeltaMB", Math.Round((double)memoryDelta / 1024.0 / 1024.0, 2) },
                    { "MemoryTrendMBPerMin", timeSinceLastLog.TotalMinutes > 0 ? 
                        Math.Round((double)memoryDelta / 1024.0 / 1024.0 / timeSinceLastLog.TotalMinutes, 2) : 0 },
                    { "HandleCount", _currentProcess.HandleCount },
                    { "ThreadCount", _currentProcess.Threads.Count },
                    { "GCTotalMemoryMB", Math.Round((double)GC.GetTotalMemory(false) / 1024.0 / 1024.0, 2) }
                };

                // Logged at Info, unlike the other metrics, so it passes the default minimum
                // level.
                Info("POLLING_METRICS", $"Polling performance for {deviceCount} device(s)", properties);

                // Update tracking variables
                _lastMemoryUsage = workingSetBytes;
                // HandleCount is read again rather than reusing the dictionary value, so the
                // baseline is the count after the entry was logged.
                _lastHandleCount = _currentProcess.HandleCount;
                _lastPerformanceLog = DateTime.Now;
            }
            catch (Exception ex)
            {
                Warning("POLLING_METRICS", $"Failed to collect polling metrics", ex);
            }
        }

        /// <summary>
        /// Logs detailed HTTP performance metrics
        /// </summary>
        public static void LogHttpPerformance(string method, string url, int statusCode, TimeSpan duration, 
            long? requestSize = null, long? responseSize = null, Dictionary<string, object>? additionalProperties = null)
        {
            // IsSuccess is true only for 200 through 299, so redirects and errors are false.
            var properties = new Dictionary<string, object>
            {
                { "Method", method },
                { "Url", url },
                { "StatusCode", statusCode },
                { "DurationMs", Math.Round(duration.TotalMilliseconds, 2) },
                { "IsSuccess", statusCode >= 200 && statusCode < 300 }
            };

            if (requestSize.HasValue)
            {
                properties["RequestSizeBytes"] = requestSize.Value;
            }

            if (responseSize.HasValue)
            {
                properties["ResponseSizeBytes"] = responseSize.Value;
            }

            // Add performance classification
            var performanceRating = duration.TotalMilliseconds switch
            {
                < 100 => "Excellent",
                < 250 => "Good",
                < 500 => "Fair",
                < 1000 => "Slow",
                _ => "Very Slow"
            };

            // Each bound is exclusive: 99.9 ms is Excellent, exactly 250 ms is Fair, and 1000 ms
            // or more is Very Slow.
            properties["PerformanceRating"] = performanceRating;

            if (additionalProperties != null)
            {
                foreach (var prop in additionalProperties)
                {
                    // These are applied after the rating, so a caller key can overwrite any
                    // built-in value, including PerformanceRating.
                    properties[prop.Key] = prop.Value;
                }
            }

            // The message shows one decimal, while DurationMs holds two.
            var message = $"HTTP {method} to {url} completed in {duration.TotalMilliseconds:F1}ms ({performanceRating}) - Status: {statusCode}";
            Debug("HTTP_PERF", message, properties);
        }

        #endregion

        #region Core Logging Logic

        /// <summary>
        /// Core logging function with enhanced error handling and graceful degradation
        /// </summary>
        private static void Log(LogLevel level, string category, string message, Exception? ex = null, Dictionary<string, object>? properties = null)
        {
            // Both checks run before any entry is built, so a filtered call does no further work.
            if (!_isEnabled) return;
            if (level < _minLevel) return;

            // The same entry object goes to the history and the OnLog handlers.
            // Handlers run synchronously on the calling thread before the file write, so a
            // WinForms handler must marshal to the UI thread, and a handler that throws stops this
            // entry from reaching the file.
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Category = category,
                Message = message,
                Exception = ex?.ToString(),
                Properties = properties
            };

            // Add to in-memory history (always works)
            lock (_lock)
            {
                _logHistory.Add(entry);
                // When the 501st entry arrives, the oldest is removed so that exactly 500 remain.
                if (_logHistory.Count > 500)
                {
                    _logHistory.RemoveAt(0);
                }
            }

            // Trigger event for real-time viewers (always works)
            OnLog?.Invoke(entry);

            // Try to write to file (with enhanced error handling)
            WriteToFile(entry);
        }

        /// <summary>
        /// Enhanced file writing with specific error handling for different scenarios
        /// </summary>
        private static void WriteToFile(LogEntry entry)
        {
            // After five consecutive failures, entries arriving within 30 seconds of the last
            // failure go straight to the cache. This path does not update _lastWriteFailure, so
            // failures between 0 s and 4 s block writes until 34 s, and the first entry after that
            // tries the file again.
            try
            {
                // Check if we've had too many consecutive failures
                if (_writeFailureCount >= 5 && DateTime.Now - _lastWriteFailure < TimeSpan.FromSeconds(30))
                {
                    // Skip file writing temporarily to avoid spam
                    CacheFailedLog(entry);
                    return;
                }

                // Level is left-aligned in 7 characters and Category in 12, so "Info" becomes
                // "Info" plus three spaces; longer values are not cut.
                var message = $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{entry.Level,-7}] [{entry.Category,-12}] {entry.Message}";
                
                if (entry.Properties != null && entry.Properties.Count > 0)
                {
                    // Each property is written as Key=Value using the value's ToString, joined by
                    // commas after a pipe.
                    var props = string.Join(", ", entry.Properties.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    message += $" | {props}";
                }
                
                if (entry.Exception != null)
                {
                    // The exception text adds lines, so one entry can span several lines of the
                    // file.
                    message += $"\n{entry.Exception}";
                }

                // Try to flush any cached logs first
                if (_failedLogCache.Count > 0 && _writeFailureCount == 0)
                {
                    // Cached lines drain only when the count is already zero. The first write that
                    // succeeds after failures resets the count, so the next entry drains the cache
                    // ahead of its own line.
                    List<string> cachedLogs;
                    // The drain holds the lock because CacheFailedLog and Flush use the same
                    // queue.
                    lock (_lock)
                    {
                        cachedLogs = new List<string>();
                        while (_failedLogCache.Count > 0)
                        {
                            cachedLogs.Add(_failedLogCache.Dequeue());
                        }
                    }
                    
                    if (cachedLogs.Count > 0)
                    {
                        // If this append throws, the dequeued lines are put back, and the catch
                        // blocks cache the current entry after them.
                        try
                        {
                            File.AppendAllText(_logFilePath, string.Join(Environment.NewLine, cachedLogs) + Environment.NewLine);
                        }
                        catch
                        {
                            lock (_lock)
                            {
                                cachedLogs.ForEach(_failedLogCache.Enqueue);
                            }
                            throw;
                        }
                    }
                }

                // Write current log entry
                File.AppendAllText(_logFilePath, message + Environment.NewLine);
                
                // Reset failure count on successful write
                _writeFailureCount = 0;
            }
            catch (IOException ioEx) when (ioEx.HResult == -2147024784) // Disk full
            {
                // Only this disk-full case also copies the entry to the temp file; other
                // IOExceptions fall through to the general catch.
                HandleLogFailure(entry, ioEx, "Disk full");
                // Try to write to alternate location if possible
                TryAlternateLogLocation(entry, "DISK_FULL");
            }
            catch (UnauthorizedAccessException accessEx)
            {
                // Access-denied failures, like the general ones below, are only counted and
                // cached.
                HandleLogFailure(entry, accessEx, "Access denied");
            }
            catch (Exception ex)
            {
                HandleLogFailure(entry, ex, "Write failed");
            }
        }

        /// <summary>
        /// Handles log file write failures with proper categorization and fallback
        /// </summary>
        private static void HandleLogFailure(LogEntry entry, Exception ex, string reason)
        {
            // Each failure raises the count and restarts the 30-second window that WriteToFile
            // checks.
            _writeFailureCount++;
            _lastWriteFailure = DateTime.Now;

            // Cache the failed log entry
            CacheFailedLog(entry);

            // Only notify user about log failures periodically to avoid spam
            if (_writeFailureCount == 1 || _writeFailureCount % 10 == 0)
            {
                // Notices go out on the 1st failure and on every 10th, so 25 failures in a row
                // produce three.
                lock (_lock)
                {
                    // This notice is added directly, skipping the enabled and level checks, the
                    // 500-entry trim, the queue and the file.
                    _logHistory.Add(new LogEntry
                    {
                        Timestamp = DateTime.Now,
                        Level = LogLevel.Error,
                        Category = "LOGGING",
                        Message = $"Log file write failed ({reason}): {ex.Message}",
                        Properties = new Dictionary<string, object>
                        {
                            { "FailureCount", _writeFailureCount },
                            { "LogPath", _logFilePath }
                        }
                    });
                }
                
                // Trigger event to notify log viewer/UI
                OnLog?.Invoke(new LogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = LogLevel.Error,
                    Category = "LOGGING", 
                    Message = $"Cannot write to log file: {reason}"
                });
            }
        }

        /// <summary>
        /// Caches failed log entries to memory for later recovery
        /// </summary>
        private static void CacheFailedLog(LogEntry entry)
        {
            lock (_lock)
            {
                // The layout matches WriteToFile but omits the exception text, so cached lines
                // carry no stack traces.
                var message = $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{entry.Level,-7}] [{entry.Category,-12}] {entry.Message}";
                
                if (entry.Properties != null && entry.Properties.Count > 0)
                {
                    var props = string.Join(", ", entry.Properties.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    message += $" | {props}";
                }
                
                // At most 100 lines are kept, so the 101st cached line pushes out the oldest.
                if (_failedLogCache.Count >= 100)
                {
                    _failedLogCache.Dequeue(); // Remove oldest
                }
                
                _failedLogCache.Enqueue(message);
            }
        }

        /// <summary>
        /// Attempts to write log to alternate location (temp folder) if primary location fails
        /// </summary>
        private static void TryAlternateLogLocation(LogEntry entry, string prefix)
        {
            try
            {
                // This is a separate file in the user's temp folder, one per day, whose lines are
                // marked by the bracketed prefix.
                var tempPath = Path.Combine(Path.GetTempPath(), $"ixteVia_emergency_{DateTime.Now:yyyyMMdd}.log");
                // Properties and exception text are left out of this copy.
                var message = $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{prefix}] [{entry.Level,-7}] [{entry.Category,-12}] {entry.Message}";
                
                File.AppendAllText(tempPath, message + Environment.NewLine);
            }
            catch
            {
                // If even alternate location fails, just continue silently
            }
        }

        #endregion

        #region Log Retrieval

        /// <summary>
        /// Gets all log entries from history
        /// </summary>
        public static List<string> GetAll()
        {
            lock (_lock)
            {
                // The list is built inside the lock, so callers get a snapshot they can use
                // freely; it shows only time of day, level, message and properties.
                return _logHistory.Select(e => 
                {
                    var message = $"{e.Timestamp:HH:mm:ss} [{e.Level}] {e.Message}";
                    if (e.Properties != null && e.Properties.Count > 0)
                    {
                        var props = string.Join(", ", e.Properties.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                        message += $" | {props}";
                    }
                    return message;
                }).ToList();
            }
        }

        #endregion

        #region Cleanup and Shutdown

        /// <summary>
        /// Flushes all queued logs and attempts to recover cached failed logs
        /// </summary>
        public static void Flush()
        {
            // Try to process any remaining queued logs
            while (_logQueue.TryDequeue(out var entry))
            {
                // Each queued entry goes through the full WriteToFile path, including the skip
                // window and failure handling.
                WriteToFile(entry);
            }

            // Try to recover any cached failed logs one final time
            lock (_lock)
            {
                // Unlike WriteToFile, this drain runs whatever the failure count is.
                if (_failedLogCache.Count > 0)
                {
                    var cachedLogs = new List<string>();
                    try
                    {
                        while (_failedLogCache.Count > 0)
                        {
                            cachedLogs.Add(_failedLogCache.Dequeue());
                        }
                        
                        if (cachedLogs.Count > 0)
                        {
                            // If this append throws, the error is swallowed and the drained lines
                            // are put back.
                            File.AppendAllText(_logFilePath, string.Join(Environment.NewLine, cachedLogs) + Environment.NewLine);
                        }
                    }
                    catch
                    {
                        // Ignore recovery errors - don't crash the application
                        cachedLogs.ForEach(_failedLogCache.Enqueue);
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down the logging service
        /// </summary>
        public static void Shutdown()
        {
            // Adds nothing beyond Flush; it is the call to make before the application exits.
            Flush();
        }

        #endregion
    }
}
