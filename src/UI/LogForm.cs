/*
 * Shows a read-only log display that is filled once from the logging service's stored entries and
 * then grows live as the service raises OnLog. The constructor places the window before wiring
 * anything else. It uses saved bounds from the config if they touch any screen. Otherwise it sits
 * to the right of a normal-state DeviceForm, or is centred. Each live entry is formatted and
 * handed to AppendLog, which hops to the UI thread with BeginInvoke. Moves, resizes and closing
 * write the bounds back through ConfigManager, and closing also unsubscribes from OnLog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ixteVia.Services;
using ixteVia.Models;

namespace ixteVia.UI
{
    /// <summary>
    /// Log window with smart multi-monitor window management and structured logging integration
    /// </summary>
    public class LogForm : Form
    {
        /// <summary>
        /// Holds the entire visible log. Copy All, AppendLog and ScrollToBottom all work on its
        /// Text, and clearing it never touches the logging service's stored entries.
        /// </summary>
        private readonly TextBox txtLog;
        private readonly Button btnCopyAll;
        private readonly Button btnClearDisplay;
        private readonly Button btnOpenLogFile;
        private readonly Button btnOpenSettingsFolder;

        public LogForm()
        {
            Text = "Event Log";
            // Default size, which ApplySavedBounds may replace right after; the same 500 and 350
            // are the caps used by ApplySmartPositioning.
            Size = new Size(500, 350);
            
            // Initialize without location - will snap to window after construction
            StartPosition = FormStartPosition.Manual;
            
            // Apply smart window management after form is fully created
            ApplySavedBounds();
            
            // Setup save on changes
            LocationChanged += (s, e) => SaveBounds();
            // These handlers are attached only after the initial placement, so that placement does
            // not pass through SaveBounds. From here on every move or resize step writes the
            // config, and dragging produces many updates.
            SizeChanged += (s, e) => SaveBounds();

            // Main log text box
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 10f), // Monospaced font for better log readability
                BackColor = Color.White
            };

            // Control buttons
            btnCopyAll = new Button 
            { 
                Text = "Copy All", 
                Dock = DockStyle.Top, 
                Height = 24 
            };
            btnCopyAll.Click += (s, e) =>
            {
                // Clipboard.SetText throws on a null or empty string, so an empty log makes the
                // button do nothing.
                if (!string.IsNullOrEmpty(txtLog.Text))
                    Clipboard.SetText(txtLog.Text);
            };

            btnClearDisplay = new Button 
            { 
                Text = "Clear Display", 
                Dock = DockStyle.Top, 
                Height = 24 
            };
            btnClearDisplay.Click += (s, e) => 
            {
                // Clear display but keep log file - this is normal operational behavior
                LoggingService.Flush(); // Ensure everything is written first
                // Only the text box is emptied; LoadExistingLogs runs solely in the constructor,
                // so cleared history does not come back until the form is created again.
                txtLog.Clear();
                
                // Don't truncate the log file - that would lose forensic data
                
                LoggingService.Info("LOG_FORM", "Log display cleared (log file preserved)");
            };

            // Open Log File button
            btnOpenLogFile = new Button
            {
                Text = "Open Log File",
                Dock = DockStyle.Top,
                Height = 24
            };
            btnOpenLogFile.Click += OnOpenLogFile;
            
            // Open Settings Folder button
            btnOpenSettingsFolder = new Button 
            { 
                Text = "Settings Folder",
                Dock = DockStyle.Top, 
                Height = 24
            };
            btnOpenSettingsFolder.Click += OnOpenSettingsFolder;

            // Create button panel - arrange buttons from top to bottom (visual order)
            var buttonPanel = new Panel 
            { 
                Dock = DockStyle.Top, 
                Height = 96  // Height for 4 buttons
            };
            
            // Add buttons in reverse order since Dock.Top stacks upward from bottom
            buttonPanel.Controls.Add(btnOpenSettingsFolder); // Bottom
            // Docking is laid out from the last-added control first, so the last button added
            // takes the topmost slot; the panel's height of 96 is exactly four 24-pixel buttons.
            buttonPanel.Controls.Add(btnOpenLogFile); 
            buttonPanel.Controls.Add(btnClearDisplay);
            buttonPanel.Controls.Add(btnCopyAll);             // Top

            // Add controls in proper order - textbox first (fills remaining space), then button panel
            Controls.Add(txtLog);
            // Added after the text box so the panel docks to the top first and the Fill text box
            // gets the space left below it.
            Controls.Add(buttonPanel);

            // Load existing log entries
            LoadExistingLogs();

            // Hook up to logging service - CRITICAL MEMORY SAFETY
            LoggingService.OnLog += OnNewLogEntry;
        }

        /// <summary>
        /// Open the current log file in the default text editor
        /// </summary>
        private void OnOpenLogFile(object sender, EventArgs e)
        {
            try
            {
                // The name uses the local date at click time, so after midnight it points at the
                // new day's file, which may not exist yet and then produces the not-found message.
                var logPath = Path.Combine(
                    ConfigManager.AppDataDirectory, 
                    $"app-{DateTime.Now:yyyy-MM-dd}.log");
                
                if (File.Exists(logPath))
                {
                    // UseShellExecute is required to open a non-executable file through its
                    // associated program; on .NET it defaults to false.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = logPath,
                        UseShellExecute = true
                    });
                    LoggingService.Info("LOG_FORM", $"Opened log file: {logPath}");
                }
                else
                {
                    MessageBox.Show($"Log file not found: {logPath}", "Log File Not Found", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures such as a missing file association are both logged and shown, and the
                // window stays open.
                LoggingService.LogException(ex, "LOG_FORM", "Failed to open log file");
                MessageBox.Show($"Failed to open log file: {ex.Message}", "Error Opening Log", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Open the settings folder in File Explorer
        /// </summary>
        private void OnOpenSettingsFolder(object sender, EventArgs e)
        {
            try
            {
                var settingsFolder = ConfigManager.AppDataDirectory;
                
                // The folder is opened only if it already exists; nothing here creates it.
                if (Directory.Exists(settingsFolder))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = settingsFolder,
                        UseShellExecute = true
                    });
                    LoggingService.Info("LOG_FORM", $"Opened settings folder: {settingsFolder}");
                }
                else
                {
                    MessageBox.Show($"Settings folder not found: {settingsFolder}", "Settings Folder Not Found", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogException(ex, "LOG_FORM", "Failed to open settings folder");
                MessageBox.Show($"Failed to open settings folder: {ex.Message}", "Error Opening Settings Folder", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ApplySavedBounds()
        {
            // Apply saved bounds with multi-monitor validation
            var bounds = ConfigManager.Config.LogWindow;
            // A missing entry or a zero or negative width or height is treated as having no saved
            // bounds.
            if (bounds != null && bounds.Width > 0 && bounds.Height > 0)
            {
                var windowRect = new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
                // Any overlap with a monitor's working area counts as on-screen, so a window that
                // is only partly visible is still restored. Bounds left at Left = -2000 after a
                // monitor was removed touch no screen and fall through to smart positioning.
                var isOnScreen = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(windowRect));
                
                if (isOnScreen)
                {
                    // Saved bounds are valid
                    Location = new Point(bounds.Left, bounds.Top);
                    Size = new Size(bounds.Width, bounds.Height);
                    return;
                }
            }
            
            // No valid saved bounds, apply smart positioning
            ApplySmartPositioning();
        }

        /// <summary>
        /// Runs during construction, before the form is shown, so setting StartPosition at its end
        /// still takes effect.
        /// </summary>
        private void ApplySmartPositioning()
        {
            // Try to snap to main form for coordinated positioning
            try
            {
                // Only a DeviceForm in Normal state is used as an anchor; a minimized, maximized
                // or missing main form leads to centring.
                var mainForm = Application.OpenForms.OfType<DeviceForm>().FirstOrDefault();
                if (mainForm != null && mainForm.WindowState == FormWindowState.Normal)
                {
                    var mainBounds = mainForm.Bounds;
                    var screen = Screen.FromControl(mainForm);
                    
                    // Position log window to the right of main form
                    var desiredLeft = mainBounds.Right + 10; // 10px gap
                    var desiredTop = mainBounds.Top;
                    // With main Right = 1200 and working-area Right = 1920, left is 1210 and width
                    // is min(500, 700) = 500. With main Right = 1700, left is 1710 and width
                    // shrinks to 200, keeping a 10 px margin.
                    var desiredWidth = Math.Min(500, screen.WorkingArea.Right - desiredLeft - 10);
                    // Height is never taller than the main form, so the two windows line up at the
                    // top and the log does not extend past the main form's bottom.
                    var desiredHeight = Math.Min(350, mainBounds.Height);
                    
                    // Check if this fits on the screen: with the main form's right edge within
                    // 20 px of the working area's, no width is left and the log is centred.
                    if (desiredWidth > 0 && desiredLeft + desiredWidth <= screen.WorkingArea.Right && 
                        desiredTop + desiredHeight <= screen.WorkingArea.Bottom)
                    {
                        Location = new Point(desiredLeft, desiredTop);
                        Size = new Size(desiredWidth, desiredHeight);
                        
                        // Save this smart position
                        ConfigManager.UpdateConfig(config =>
                        {
                            config.LogWindow.Left = desiredLeft;
                            config.LogWindow.Top = desiredTop;
                            config.LogWindow.Width = desiredWidth;
                            config.LogWindow.Height = desiredHeight;
                        }, "Log window smart positioning applied");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Warning("LOG_FORM", "Error applying smart positioning", ex);
            }
            
            // Fall back to center screen positioning
            StartPosition = FormStartPosition.CenterScreen;
        }

        private void SaveBounds()
        {
            // Only Normal-state bounds are stored, so minimized or maximized coordinates never
            // overwrite the restore position.
            if (WindowState == FormWindowState.Normal)
            {
                ConfigManager.UpdateConfig(config =>
                {
                    config.LogWindow.Left = Location.X;
                    config.LogWindow.Top = Location.Y;
                    config.LogWindow.Width = Size.Width;
                    config.LogWindow.Height = Size.Height;
                }, "Log window position saved");
            }
        }

        /// <summary>
        /// Load existing log entries and display them
        /// </summary>
        private void LoadExistingLogs()
        {
            // Stored entries are joined as the service returns them, not passed through
            // FormatLogEntryForDisplay.
            var existingEntries = LoggingService.GetAll();
            if (existingEntries.Count > 0)
            {
                txtLog.Text = string.Join(Environment.NewLine, existingEntries);
                ScrollToBottom();
            }
        }

        /// <summary>
        /// Handle new log entries from logging service - THREAD SAFE
        /// </summary>
        private void OnNewLogEntry(LogEntry logEntry)
        {
            // Critical memory safety: check if form is disposed before Invoke
            if (IsDisposed || Disposing)
            {
                // OnLog can fire on any thread; this guard drops entries arriving while the form
                // is being torn down.
                return;
            }

            // Format log entry with structured logging context
            var formattedEntry = FormatLogEntryForDisplay(logEntry);
            AppendLog(formattedEntry);
        }

        /// <summary>
        /// Format log entry for display with rich context - ENHANCED STRUCTURED LOGGING
        /// </summary>
        private string FormatLogEntryForDisplay(LogEntry entry)
        {
            // Padding to fixed widths lines up the columns; longer levels or categories are not
            // cut, so they push the rest of that line right. "Info" becomes "INFO    ".
            var levelStr = entry.Level.ToString().ToUpper().PadRight(8);
            var categoryStr = entry.Category.PadRight(12);
            // The bracketed duration is appended only when the entry has one.
            var durationStr = entry.Duration.HasValue ? $" [{FormatDuration(entry.Duration.Value)}]" : "";
            
            // For example: "14:03:07.125 INFO     LOG_FORM     Opened log file [250ms]".
            var formatted = $"{entry.Timestamp:HH:mm:ss.fff} {levelStr} {categoryStr} {entry.Message}{durationStr}";
            
            // Add properties if any
            if (entry.Properties != null && entry.Properties.Count > 0)
            {
                // Properties follow a " | " separator as key=value pairs joined by ", ". A single
                // property port with value 5 gives " | port=5".
                var props = string.Join(", ", entry.Properties.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                formatted += $" | {props}";
            }
            
            return formatted;
        }

        /// <summary>
        /// Format duration for display
        /// </summary>
        private string FormatDuration(TimeSpan duration)
        {
            // The largest fitting unit wins: 90 s gives "1.5m", 2.5 s gives "2.5s", and 0.4 s
            // gives "400ms".
            if (duration.TotalMinutes >= 1)
                return $"{duration.TotalMinutes:F1}m";
            if (duration.TotalSeconds >= 1)
                return $"{duration.TotalSeconds:F1}s";
            return $"{duration.TotalMilliseconds:F0}ms";
        }

        /// <summary>
        /// Append a new log entry at the bottom - SAFE for background threads
        /// </summary>
        /// <param name="line">Text line to append</param>
        /// <param name="shouldScroll">Whether to automatically scroll to bottom</param>
        public void AppendLog(string line, bool shouldScroll = true)
        {
            // Critical memory safety: prevent accessing disposed form
            if (IsDisposed || Disposing || txtLog.IsDisposed)
            {
                // Returns quietly so late calls after closing do nothing instead of throwing.
                return;
            }

            // Thread-safe UI update with proper disposal checking
            if (txtLog.InvokeRequired)
            {
                try
                {
                    // BeginInvoke queues this same method on the UI thread and returns at once, so
                    // a logging thread never waits on the UI. Queued calls then run in the order
                    // they were posted.
                    txtLog.BeginInvoke(new Action<string, bool>(AppendLog), line, shouldScroll);
                }
                catch (ObjectDisposedException)
                {
                    // Control was disposed between check and invoke - safe to ignore
                }
                return;
            }

            // Additional safety check after potential cross-thread transition
            if (IsDisposed || Disposing || txtLog.IsDisposed)
            {
                // Checked again because the form may have closed between queuing the call and the
                // UI thread running it.
                return;
            }

            try
            {
                // Append text with proper newline handling
                if (txtLog.Text.Length > 0 && !txtLog.Text.EndsWith(Environment.NewLine))
                {
                    txtLog.AppendText(Environment.NewLine);
                }
                txtLog.AppendText(line);
                
                // Callers pass false to append without moving the view.
                if (shouldScroll)
                {
                    ScrollToBottom();
                }
            }
            catch (ObjectDisposedException)
            {
                // Control was disposed during operation - safe to ignore
            }
        }
        
        /// <summary>
        /// Safely scroll to bottom with disposal checking
        /// </summary>
        private void ScrollToBottom()
        {
            // Critical memory safety: check disposal before multiple control access
            if (IsDisposed || Disposing || txtLog.IsDisposed)
            {
                return;
            }
            
            try
            {
                // Putting a zero-length selection at the very end and scrolling to the caret
                // brings the last line into view.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.SelectionLength = 0;
                txtLog.ScrollToCaret();
            }
            catch (ObjectDisposedException)
            {
                // Control was disposed during operation - safe to ignore
            }
        }

        /// <summary>
        /// Ensure proper cleanup when form is closed
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The service's event keeps a reference to this form. Without removing the handler,
            // the closed form would stay alive and keep receiving entries.
            try
            {
                // Unhook from logging service to prevent memory leaks
                LoggingService.OnLog -= OnNewLogEntry;
                
                // Save window bounds before closing
                SaveBounds();
                
                // The entry goes through the logging service only and is not appended, since the
                // handler has just been removed.
                LoggingService.Verbose("LogForm", "LogForm closed - bounds saved");
            }
            catch (Exception ex)
            {
                LoggingService.Warning("FORM_CLOSE", "Error saving LogForm bounds", ex);
            }
            
            // Called outside the try so the base closing logic and the FormClosed event always
            // run, even if saving the bounds throws.
            base.OnFormClosed(e);
        }
    }
}
