/*
 * Picks an interactive console mode, a one-shot command mode or a windowed mode from the
 * arguments, then sets up a console or a Windows Forms message loop to match. In windowed mode a
 * machine-wide named mutex decides whether this process is the first copy. A later copy raises the
 * first copy's window, forwards its arguments through SingleInstanceManager and exits without
 * opening a window. Both windowed and interactive modes call InitializeServices before their work
 * and CleanupServicesAsync after it, and cleanup is also what releases the mutex held in _mutex.
 * The one-shot command mode hands arguments straight to CommandLineHandler without initializing
 * services here, and crash handlers log rich exception, thread and process detail, forcing a
 * config save and log flush when the runtime is about to terminate.
 */
namespace ixteVia {
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using System.IO;
    using System.Diagnostics;
    using ixteVia.Services;
    using ixteVia.UI;
    using ixteVia.CLI;

    /// <summary>
    /// All state is static: the mutex, interop declarations and handlers live for the whole
    /// process, and the event handlers registered in RunGUIMode refer back to these static methods.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// Assigned only in windowed mode and created with initial ownership, so a first copy owns
        /// it until cleanup releases it. In console modes it stays null, and the null-conditional
        /// calls in cleanup skip it.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// The cleanup that ApplicationExit started, so that the finally block of RunGUIMode waits
        /// for it instead of running a second one while the first is cut off at process end.
        /// </summary>
        private static System.Threading.Tasks.Task _cleanupTask;
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide kernel namespace, so a copy started
        /// in another logon session also finds it and defers to the first copy.
        /// </summary>
        private const string MUTEX_NAME = @"Global\DorvelorLLC.ixteVia.SingleInstance";

        // Windows API constants
        const int SW_RESTORE = 9;
        const int SW_SHOW = 5;
        /// <summary>
        /// Passing -1 to AttachConsole means the parent process's console, so output from a shell
        /// launch lands in that same shell window.
        /// </summary>
        const int ATTACH_PARENT_PROCESS = -1;
        /// <summary>
        /// Passed to SetCurrentProcessExplicitAppUserModelID so the shell groups this process's
        /// taskbar entries under one fixed identity.
        /// </summary>
        private const string APP_USER_MODEL_ID = "DorvelorLLC.ixteVia";

        // Windows API imports for console handling
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("shell32.dll", SetLastError = true)]
        static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Blocks on the async handler and returns its flag, which every caller treats as "exit
        /// now". On any exception it prints the message and returns true. In windowed mode, a
        /// throwing handler therefore ends the process before a window is created rather than
        /// opening it in a half-handled state.
        /// </summary>
        private static bool ProcessCommandLineSync(string[] args) {
            try {
                return CommandLineHandler.ProcessCommandLineArgs(args).GetAwaiter().GetResult();
            } catch (Exception ex) {
                Console.WriteLine($"Error processing command line: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// GUI runs the Windows Forms loop, CLI runs an interactive console session through
        /// CliMode, and CMD runs the arguments once through CommandLineHandler and ends.
        /// </summary>
        enum UIMode {
            GUI,
            CLI,
            CMD
        }

        /// <summary>
        /// Windows Forms requires a single-threaded COM apartment on the UI thread for dialogs, the
        /// clipboard and drag-and-drop, so Main carries the attribute.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // Determine UI mode from command line arguments
            UIMode uiMode = DetermineUIMode(args);

            try {
                // The returned HRESULT is ignored and any exception from the interop call is
                // swallowed. A failure here only loses taskbar grouping and never stops startup.
                SetCurrentProcessExplicitAppUserModelID(APP_USER_MODEL_ID);
            } catch (Exception) {
            }

            // For GUI mode, check for existing instance and forward arguments
            bool createdNew = true;
            if (uiMode == UIMode.GUI) {
                // When createdNew comes back false, another process already holds this name. This
                // process does not own the mutex then and never reaches the code that would
                // release it.
                _mutex = new Mutex(true, MUTEX_NAME, out createdNew);
                
                if (!createdNew) {
                    // Raised before forwarding, so the user sees the running window even when
                    // there are no arguments to send or the send fails.
                    BringExistingInstanceToFront();
                    
                    // Forward command line arguments to running instance
                    if (args != null && args.Length > 0) {
                        LoggingService.Info("INSTANCE", $"Sending {args.Length} arguments to running instance");
                        // Blocks until SingleInstanceManager reports whether the running copy
                        // accepted the arguments. The running copy receives them through the IPC
                        // server it started in RunGUIMode.
                        var sent = SingleInstanceManager.SendArgsToRunningInstanceAsync(args).GetAwaiter().GetResult();
                        
                        if (sent) {
                            LoggingService.Info("INSTANCE", "Successfully sent arguments to running instance");
                            return;
                        } else {
                            LoggingService.Warning("INSTANCE", "Failed to send arguments to running instance");
                            // Fall through to exit
                        }
                    }
                    // Every path through a second copy ends here or at the return above. It never
                    // opens its own window, whether it sent arguments, failed to send them or had
                    // none.
                    return; // Exit if can't communicate with running instance
                }
            }

            // Initialize console for CLI or CMD mode ONLY
            bool hasConsole = false;
            if (uiMode != UIMode.GUI) {
                // Attaching only succeeds when the parent has a console, such as a command prompt.
                // The standard streams are then reopened so Console reads and writes go to that
                // attached console, and AutoFlush makes each write appear at once instead of
                // sitting in a buffer.
                if (AttachConsole(ATTACH_PARENT_PROCESS)) {
                    hasConsole = true;
                    
                    // Redirect standard streams
                    Console.SetIn(new StreamReader(Console.OpenStandardInput()));
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                    
                    // Add newline for prompt
                    Console.WriteLine();
                } else if (GetConsoleWindow() == IntPtr.Zero) {
                    AllocConsole();
                    hasConsole = true;
                    
                    Console.SetIn(new StreamReader(Console.OpenStandardInput()));
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                }
            }

            // Route to appropriate mode
            switch (uiMode) {
                // Blocks Main on the async session. Main keeps the STA thread and returns only
                // after RunCLIMode has finished, including its cleanup on the normal path.
                case UIMode.CLI:
                    // Run CLI mode asynchronously
                    RunCLIMode().GetAwaiter().GetResult();
                    break;

                case UIMode.CMD:
                    // Process command line and exit
                    bool shouldExit = ProcessCommandLineSync(args ?? Array.Empty<string>());
                    if (!shouldExit && hasConsole) {
                        Console.WriteLine("No command specified. Use -help for available commands.");
                    }
                    break;

                // Arguments such as -minimized go through the command handler first, and only when
                // it returns false does the window open. RunGUIMode then scans the same array
                // again for the minimized switch.
                case UIMode.GUI:
                    // GUI mode - process any command line args first
                    if (args != null && args.Length > 0) {
                        bool shouldExitGUI = ProcessCommandLineSync(args);
                        if (shouldExitGUI) {
                            return; // Exit if command line indicates
                        }
                    }

                    // Free console before GUI mode
                    if (hasConsole) {
                        FreeConsole();
                    }

                    // Run GUI
                    RunGUIMode(args);
                    break;
            }

            // Add newline at the very end for console applications (CLI and CMD modes only)
            if (hasConsole && uiMode != UIMode.GUI) {
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Determine which UI mode to use based on command line arguments
        /// </summary>
        static UIMode DetermineUIMode(string[] args) {
            // Explicit uimode: switches are scanned first in order, and the first recognised value
            // wins; Substring(7) strips the seven characters of that prefix. Examples:
            // ["-x","uimode:cli"] gives CLI, ["uimode:xyz"] is ignored and counts as no command so
            // it gives GUI, ["-help"] gives CMD, and null or an empty array gives GUI.
            if (args != null) {
                // Check for explicit uimode: prefix
                for (int i = 0; i < args.Length; i++) {
                    if (args[i].StartsWith("uimode:", StringComparison.OrdinalIgnoreCase)) {
                        var mode = args[i].Substring(7).ToLower();
                        switch (mode) {
                            case "cli":
                                return UIMode.CLI;
                            case "cmd":
                                return UIMode.CMD;
                            case "gui":
                                return UIMode.GUI;
                        }
                    }
                }
                
                // Check if we have any non-uimode arguments (command-line commands)
                bool hasCommands = false;
                // Any single argument without the uimode: prefix counts as a command, except the
                // window switches (-minimized, -connect:<ip>). For example, ["uimode:bad","-status"]
                // gives CMD because the second entry is not a uimode switch.
                foreach (var arg in args) {
                    if (!arg.StartsWith("uimode:", StringComparison.OrdinalIgnoreCase) && !CommandLineHandler.IsWindowSwitch(arg)) {
                        hasCommands = true;
                        break;
                    }
                }
                
                // If we have commands, default to CMD mode
                if (hasCommands) {
                    return UIMode.CMD;
                }
            }
            
            // Default to GUI mode
            return UIMode.GUI;
        }

        /// <summary>
        /// Run the application in CLI mode
        /// </summary>
        static async System.Threading.Tasks.Task RunCLIMode() {
            // Exceptions are printed and logged here rather than rethrown, so Main continues
            // normally and still writes its closing newline.
            try {
                // Initialize core services
                InitializeServices();

                LoggingService.Info("APP", "Starting CLI mode", new System.Collections.Generic.Dictionary<string, object> {
                    ["Version"] = typeof(Program).Assembly.GetName().Version?.ToString() ?? "Unknown"
                });

                // Create and run CLI
                var cli = new CliMode();
                // Returns when the interactive session ends; cleanup runs after it, or after a
                // throw in the catch below.
                await cli.RunAsync();

                // Cleanup
                CleanupServices();

            } catch (Exception ex) {
                Console.WriteLine($"Fatal error: {ex.Message}");
                LoggingService.Critical("APP", "Fatal error in CLI mode", ex);
                CleanupServices();
            }
        }

        /// <summary>
        /// Run the application in GUI mode
        /// </summary>
        static void RunGUIMode(string[] args) {
            // These three calls precede any window creation, because SetUnhandledExceptionMode
            // must be set before the first control exists. CatchException sends UI-thread
            // exceptions to OnThreadException so the loop can keep running; exceptions on other
            // threads reach OnUnhandledException instead.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Enhanced exception handling
            Application.ThreadException += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // The handlers are attached before services start, so even a failure inside
            // InitializeServices is caught below, shown in a dialog, and followed by the finally
            // block's cleanup.
            try {
                // Initialize core services
                InitializeServices();

                LoggingService.Info("APP", "Application starting", new System.Collections.Generic.Dictionary<string, object> {
                    ["Version"] = typeof(Program).Assembly.GetName().Version?.ToString() ?? "Unknown",
                    ["RuntimeVersion"] = Environment.Version.ToString(),
                    ["OSVersion"] = Environment.OSVersion.ToString(),
                    ["WorkingDirectory"] = Environment.CurrentDirectory
                });

                // Register application exit handler for cleanup
                Application.ApplicationExit += OnApplicationExit;
                // ProcessExit is a second chance to save configuration if the normal exit path is
                // skipped or fails partway.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

                // Start IPC server for receiving commands from other instances
                SingleInstanceManager.StartIpcServer();
                LoggingService.Info("INSTANCE", "IPC server started for receiving commands from other instances");

                bool startMinimized = false;
                
                if (args != null) {
                    foreach (var arg in args) {
                        // Matching ignores case and accepts both prefix styles, so "-MINIMIZED"
                        // and "/minimized" both count. The first match ends the scan.
                        if (arg.Equals("-minimized", StringComparison.OrdinalIgnoreCase) || 
                            arg.Equals("/minimized", StringComparison.OrdinalIgnoreCase)) {
                            startMinimized = true;
                            break;
                        }
                    }
                }

                // Run main form
                using (var form = new DeviceForm()) {
                    // Handle minimize to tray on startup
                    if (startMinimized && ConfigManager.Config.MinimizeToTrayOnStartup) {
                        form.WindowState = FormWindowState.Minimized;
                        form.ShowInTaskbar = false;
                    }
                    
                    // Blocks until the form closes or Application.Exit ends the loop. The using
                    // block then disposes the form before the finally cleanup runs.
                    Application.Run(form);
                }
            } catch (Exception ex) {
                LoggingService.Critical("APP", "Fatal error during application startup", ex);

                // Logged before the dialog, so the error is recorded even if the dialog cannot be
                // shown.
                MessageBox.Show(
                    $"A fatal error occurred during startup:\n\n{ex.Message}\n\nThe application will now exit.",
                    "Fatal Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            } finally {
                // Ensure cleanup happens
                CleanupServices();
            }
        }

        private static void InitializeServices() {
            // Configuration loads before anything else because later steps read
            // ConfigManager.Config, and the log level is synced before ThemeManager so its
            // messages obey the configured level. The catch rethrows the original exception
            // unchanged, leaving the caller's handler to report it.
            try {
                // Initialize configuration manager FIRST - it has the correct log directory
                ConfigManager.Initialize();

                // Warm up license service AFTER config is initialized
                InstallLicenseService.GetLicenseId();

                // Sync minimum log level from config so CLI and GUI use the same level
                LoggingService.SetMinimumLogLevel(ConfigManager.Config.MinimumLogLevel);

                // ThemeManager is the last service initialized here, and CleanupServicesAsync
                // disposes it first among the services.
                ThemeManager.Initialize();

                LoggingService.Info("SERVICES", "All services initialized successfully");
            } catch (Exception) {
                // Can't use LoggingService if it's failing to initialize
                throw;
            }
        }

        /// <summary>
        /// Runs on the UI thread for exceptions that escape event handlers, because RunGUIMode
        /// selected CatchException mode. It gathers exception, thread and culture facts into one
        /// dictionary for a single structured log entry. Unlike OnUnhandledException, it records
        /// only the first inner exception.
        /// </summary>
        private static void OnThreadException(object sender, ThreadExceptionEventArgs e) {
            var details = new System.Collections.Generic.Dictionary<string, object> {
                ["Timestamp"] = DateTime.UtcNow.ToString("O"),
                ["LocalTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                ["ExceptionType"] = e.Exception.GetType().FullName,
                ["Message"] = e.Exception.Message,
                ["Source"] = e.Exception.Source,
                ["TargetSite"] = e.Exception.TargetSite?.ToString(),
                ["StackTrace"] = e.Exception.StackTrace,
                ["HResult"] = e.Exception.HResult,
                ["ThreadId"] = Thread.CurrentThread.ManagedThreadId,
                ["ThreadName"] = Thread.CurrentThread.Name ?? "<unnamed>",
                ["IsBackground"] = Thread.CurrentThread.IsBackground,
                ["IsThreadPoolThread"] = Thread.CurrentThread.IsThreadPoolThread,
                ["CurrentUICulture"] = Thread.CurrentThread.CurrentUICulture.Name,
                ["SenderType"] = sender?.GetType().FullName ?? "null"
            };

            // Capture inner exception details
            if (e.Exception.InnerException != null) {
                details["InnerExceptionType"] = e.Exception.InnerException.GetType().FullName;
                details["InnerExceptionMessage"] = e.Exception.InnerException.Message;
                details["InnerExceptionStackTrace"] = e.Exception.InnerException.StackTrace;
            }

            // Include any exception data
            if (e.Exception.Data?.Count > 0) {
                var data = new System.Collections.Generic.Dictionary<string, object>();
                foreach (System.Collections.DictionaryEntry entry in e.Exception.Data) {
                    // Keys and values are turned into strings, and nulls become "<null>". Two keys
                    // whose strings match collapse into one entry, with the later value replacing
                    // the earlier.
                    data[entry.Key?.ToString() ?? "<null>"] = entry.Value?.ToString() ?? "<null>";
                }
                details["ExceptionData"] = data;
            }

            // System information
            details["MachineName"] = Environment.MachineName;
            details["UserName"] = Environment.UserName;
            details["UserDomainName"] = Environment.UserDomainName;
            details["ProcessId"] = Process.GetCurrentProcess().Id;
            details["WorkingSet"] = Environment.WorkingSet;
            details["TickCount"] = Environment.TickCount;

            // The main entry carries the exception object and the whole dictionary, and the
            // per-frame entries below repeat the stack in readable form.
            LoggingService.Critical("APP", "Unhandled thread exception - Full details logged", e.Exception, details);

            // Also log the full stack trace as a separate entry for better readability
            if (e.Exception.StackTrace != null) {
                // Splitting on CRLF, CR or LF and dropping empty pieces numbers only real frames.
                // For example, "  at A\r\n\r\n  at B" logs "Frame 0: at A" and "Frame 1: at B",
                // trimmed.
                var stackFrames = e.Exception.StackTrace.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < stackFrames.Length; i++) {
                    LoggingService.Critical("APP_STACK", $"Frame {i}: {stackFrames[i].Trim()}");
                }
            }

            // Returning from this handler lets the message loop carry on, so Yes and Cancel both
            // keep the application running. Cancel only adds the full ToString() text in a second
            // dialog, and only No leads to Application.Exit.
            var result = MessageBox.Show(
                $"An unexpected error occurred:\n\n{e.Exception.Message}\n\nWould you like to continue running the application?\n\nClick Yes to continue, No to exit, or Cancel to see the full error details.",
                "Unhandled Exception",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Error);

            LoggingService.Info("APP", $"User response to unhandled exception dialog: {result}");

            if (result == DialogResult.Cancel) {
                // Show full exception details
                MessageBox.Show(e.Exception.ToString(), "Full Error Details",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else if (result == DialogResult.No) {
                LoggingService.Critical("APP", "Application terminating due to user choice after unhandled exception");
                // Application.Exit closes the forms and ends the loop, so Application.Run returns
                // in RunGUIMode and its finally block performs cleanup.
                Application.Exit();
            } else if (result == DialogResult.Yes) {
                LoggingService.Warning("APP", "Application continuing after unhandled exception per user choice");
            }
        }

        /// <summary>
        /// Covers exceptions on any thread that nothing else caught. The runtime may hand over an
        /// object that is not an Exception, so the code branches on the type before reading
        /// exception fields.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            var details = new System.Collections.Generic.Dictionary<string, object> {
                ["Timestamp"] = DateTime.UtcNow.ToString("O"),
                ["LocalTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                ["IsTerminating"] = e.IsTerminating,
                ["SenderType"] = sender?.GetType().FullName ?? "null",
                ["MachineName"] = Environment.MachineName,
                ["UserName"] = Environment.UserName,
                ["UserDomainName"] = Environment.UserDomainName,
                ["ProcessId"] = Process.GetCurrentProcess().Id,
                ["WorkingSet"] = Environment.WorkingSet,
                ["TickCount"] = Environment.TickCount,
                ["ThreadId"] = Thread.CurrentThread.ManagedThreadId,
                ["ThreadName"] = Thread.CurrentThread.Name ?? "<unnamed>",
                ["IsBackground"] = Thread.CurrentThread.IsBackground,
                ["IsThreadPoolThread"] = Thread.CurrentThread.IsThreadPoolThread,
                ["AppDomainName"] = AppDomain.CurrentDomain.FriendlyName,
                ["BaseDirectory"] = AppDomain.CurrentDomain.BaseDirectory
            };

            if (e.ExceptionObject is Exception exception) {
                details["ExceptionType"] = exception.GetType().FullName;
                details["Message"] = exception.Message;
                details["Source"] = exception.Source;
                details["TargetSite"] = exception.TargetSite?.ToString();
                details["StackTrace"] = exception.StackTrace;
                details["HResult"] = exception.HResult;

                // Capture inner exception chain
                if (exception.InnerException != null) {
                    details["InnerExceptionType"] = exception.InnerException.GetType().FullName;
                    details["InnerExceptionMessage"] = exception.InnerException.Message;
                    details["InnerExceptionStackTrace"] = exception.InnerException.StackTrace;

                    // Log the entire inner exception chain
                    var innerEx = exception.InnerException;
                    int innerLevel = 1;
                    // The counter caps the walk at nine logged inner exceptions. For example, a
                    // chain twelve deep logs levels 1 to 9 and stops, which also bounds the walk
                    // if a chain ever loops back on itself.
                    while (innerEx != null && innerLevel < 10) // Prevent infinite loops
                    {
                        LoggingService.Critical("APP_INNER", $"Inner exception level {innerLevel}: {innerEx.GetType().Name} - {innerEx.Message}");
                        innerEx = innerEx.InnerException;
                        innerLevel++;
                    }
                }

                // Include any exception data
                if (exception.Data?.Count > 0) {
                    var data = new System.Collections.Generic.Dictionary<string, object>();
                    foreach (System.Collections.DictionaryEntry entry in exception.Data) {
                        data[entry.Key?.ToString() ?? "<null>"] = entry.Value?.ToString() ?? "<null>";
                    }
                    details["ExceptionData"] = data;
                }

                LoggingService.Critical("APP", "Unhandled domain exception - Full details logged", exception, details);

                // Log full stack trace separately for better readability
                if (exception.StackTrace != null) {
                    var stackFrames = exception.StackTrace.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < stackFrames.Length; i++) {
                        LoggingService.Critical("APP_STACK", $"Frame {i}: {stackFrames[i].Trim()}");
                    }
                }
            } else {
                details["ExceptionObject"] = e.ExceptionObject?.ToString() ?? "null";
                details["ExceptionObjectType"] = e.ExceptionObject?.GetType().FullName ?? "null";

                // A null exception argument is passed because there is no Exception instance, so
                // the type and text live only in the details dictionary.
                LoggingService.Critical("APP", "Unhandled non-exception object - Full details logged", null, details);
            }

            // When IsTerminating is true the runtime ends the process once handlers return. The
            // save and flush below are the last chance, each wrapped separately so a failed save
            // still lets the flush run.
            if (e.IsTerminating) {
                LoggingService.Critical("APP", "APPLICATION IS TERMINATING DUE TO UNHANDLED EXCEPTION");

                // Force immediate configuration save before termination
                try {
                    LoggingService.Info("APP", "Attempting emergency configuration save before termination");
                    ConfigManager.EnsureSaved();
                    LoggingService.Info("APP", "Emergency configuration save completed successfully");
                } catch (Exception saveEx) {
                    LoggingService.Error("APP", "Emergency configuration save failed", saveEx);
                }

                // Force flush logs before termination
                try {
                    LoggingService.Flush();
                } catch {
                    // Ignore errors during emergency flush
                }
            } else {
                LoggingService.Warning("APP", "Unhandled exception occurred but application is NOT terminating");
            }
        }

        /// <summary>
        /// An async void event handler cannot pass exceptions to its caller, so the try block is
        /// inside. ConfigureAwait(false) lets the rest of cleanup resume off the UI thread, which
        /// is shutting down.
        /// </summary>
        private static async void OnApplicationExit(object sender, EventArgs e) {
            try {
                LoggingService.Info("APP", "Application exit initiated");
                // Without the UI context the cleanup resumes on the thread pool, so the finally block
                // of RunGUIMode can wait for it after the message loop has ended.
                SynchronizationContext.SetSynchronizationContext(null);
                await (_cleanupTask = CleanupServicesAsync()).ConfigureAwait(false);
            } catch (Exception ex) {
                LoggingService.Error("APP", "Error during application cleanup", ex);
            }
        }

        /// <summary>
        /// Bring the existing instance of the application to the front
        /// </summary>
        private static void BringExistingInstanceToFront() {
            // Looks for other processes with the same executable name and restores and foregrounds
            // the first one with a main window. When a process has no main window handle, it
            // refreshes the process and falls back to exact-title FindWindow lookups. If the
            // refresh reveals a handle, that window is raised. Any exception is swallowed because the
            // second copy is about to exit anyway.
            try {
                // Find all processes with the same name
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath));

                foreach (Process process in processes) {
                    // Skip the current process
                    if (process.Id == Process.GetCurrentProcess().Id)
                        continue;

                    if (process.MainWindowHandle == IntPtr.Zero) {
                        // If main window is hidden, try to find it another way
                        // This handles cases where the app is minimized to tray
                        process.Refresh();
                    }

                    // Try to bring the main window to front
                    if (process.MainWindowHandle != IntPtr.Zero) {
                        // Restoring first matters because SetForegroundWindow alone does not
                        // un-minimize a minimized window.
                        ShowWindow(process.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(process.MainWindowHandle);
                        return; // Only bring the first one to the front
                    }

                    // Try to find window by title
                    string[] possibleTitles = {
                        "ixteVia",
                        "ixteVia - ",
                        "ixteVia 1.0.0.813"
                    };

                    foreach (string title in possibleTitles) {
                        // FindWindow with a null class matches the exact full window title
                        // only. A title that merely starts with one of these strings does not
                        // match.
                        IntPtr hWnd = FindWindow(null, title);
                        if (hWnd != IntPtr.Zero) {
                            ShowWindow(hWnd, SW_RESTORE);
                            SetForegroundWindow(hWnd);
                            return;
                        }
                    }
                }
            } catch (Exception) {
                // If we can't bring the existing instance to front, just exit
                // This is not a critical error
            }
        }

        /// <summary>
        /// Runs during a normal process shutdown after the main code has finished, including the
        /// console modes. It covers the case where ApplicationExit cleanup never completed.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e) {
            // This event fires when the process is about to exit
            // WARNING: This does NOT fire when terminated from Task Manager!
            LoggingService.Info("APP", "Process exit initiated");

            // Emergency save in case normal cleanup fails
            try {
                // Any failure is swallowed because the logging service may already be shut down at
                // this point.
                ConfigManager.EnsureSaved();
            } catch (Exception) {
                // At this point, logging may not work
            }
        }

        /// <summary>
        /// The mutex is released first so a new copy can become the first instance right away. Each
        /// later step has its own try so one failure never skips the rest, and logging shuts down
        /// last because every earlier step writes to it.
        /// </summary>
        private static async System.Threading.Tasks.Task CleanupServicesAsync() {
            LoggingService.Info("APP", "Starting service cleanup");

            // Release mutex
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();

            try {
                ThemeManager.Dispose();
                LoggingService.Info("APP", "ThemeManager cleanup completed");
            } catch (Exception ex) {
                LoggingService.Error("APP", "Error during ThemeManager cleanup", ex);
            }

            // Stop IPC server
            try {
                SingleInstanceManager.StopIpcServer();
                LoggingService.Info("APP", "IPC server stopped");
            } catch (Exception ex) {
                LoggingService.Error("APP", "Error stopping IPC server", ex);
            }

            // Cleanup services in reverse order
            try {
                HttpClientService.Cleanup();
                LoggingService.Info("APP", "HttpClientService cleanup completed");
            } catch (Exception ex) {
                LoggingService.Error("APP", "Error during HttpClientService cleanup", ex);
            }

            try {
                // Final config save and dispose
                await ConfigManager.DisposeAsync();
                LoggingService.Info("APP", "ConfigManager cleanup completed");
            } catch (Exception ex) {
                LoggingService.Error("APP", "Error during ConfigManager cleanup", ex);
            }

            try {
                LoggingService.Info("APP", "Application shutdown completed");
                // The completion message is written before Shutdown because nothing can be logged
                // after it.
                LoggingService.Shutdown();
            } catch (Exception) {
                // Ignore logging errors during shutdown
            }
        }

        /// <summary>
        /// Synchronous cleanup for compatibility
        /// </summary>
        private static void CleanupServices() {
            // Blocks on the async cleanup and swallows anything it throws. It is used from the
            // RunCLIMode paths and from the finally block of RunGUIMode, which waits for the cleanup
            // ApplicationExit started when there is one.
            try {
                // Call async version synchronously
                (_cleanupTask ?? CleanupServicesAsync()).GetAwaiter().GetResult();
            } catch (Exception) {
                // Ignore cleanup errors during shutdown
            }
        }
    }
}
