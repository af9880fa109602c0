/*
 * Prints console messages for command-line use, each with the "sala>=> " prompt prefix, and routes
 * exceptions through the shared error-handler base. HandleException asks the base for the display
 * text and severity, logs every failure under "CLI", and then picks the display method by
 * severity. Success, result, status and help output use the same prefix as info, so they look the
 * same on screen. Nothing here sets an exit code.
 */
using System;
using System.Collections.Generic;

namespace ixteVia.Services
{
    /// <summary>
    /// Error handler for CLI mode (minimal output)
    /// Shows messages with a CLI prefix, logs everything
    /// </summary>
    public class CliErrorHandler : ErrorHandlerService
    {
        // CLI-specific message prefixes
        private const string ERROR_PREFIX = "sala>=> Error: ";
        /// <summary>
        /// Error and warning output differ from info only by the word after the prompt.
        /// </summary>
        private const string WARNING_PREFIX = "sala>=> Warning: ";
        /// <summary>
        /// INFO_PREFIX is reused by DisplayInfo, DisplaySuccess, DisplayResult,
        /// DisplayConnectionStatus and the help body.
        /// </summary>
        private const string INFO_PREFIX = "sala>=> ";

        /// <summary>
        /// Displays error to console with CLI prefix
        /// </summary>
        public override void DisplayError(string message)
        {
            Console.WriteLine($"{ERROR_PREFIX}{message}");
        }

        /// <summary>
        /// Displays warning to console with CLI prefix
        /// </summary>
        public override void DisplayWarning(string message)
        {
            Console.WriteLine($"{WARNING_PREFIX}{message}");
        }

        /// <summary>
        /// Displays info message (minimal for CLI)
        /// </summary>
        public override void DisplayInfo(string message)
        {
            Console.WriteLine($"{INFO_PREFIX}{message}");
        }

        /// <summary>
        /// Gets UI mode name for logging
        /// </summary>
        protected override string GetUIModeName() => "CLI";

        /// <summary>
        /// Handles exceptions with CLI-appropriate messages
        /// </summary>
        public override void HandleException(Exception ex, string operation, 
            Dictionary<string, object>? context = null)
        {
            // The text and severity come from base-class methods, and this class does not override
            // them here.
            var message = GetUserFriendlyMessage(ex, operation);
            var severity = DetermineErrorSeverity(ex);

            // Always log
            LogError("CLI", $"{operation} failed", ex, CreateErrorContext(operation, context));

            // CLI-specific display logic
            switch (severity)
            {
                // Critical and Error look the same on the console. A severity outside the four
                // listed cases is logged but not printed.
                case ErrorSeverity.Critical:
                case ErrorSeverity.Error:
                    DisplayError(message);
                    break;

                case ErrorSeverity.Warning:
                    DisplayWarning(message);
                    break;

                // Unlike the CMD handler, Info-level exceptions are still printed.
                case ErrorSeverity.Info:
                    DisplayInfo(message);
                    break;
            }
        }

        /// <summary>
        /// Displays command-specific help messages
        /// </summary>
        public void DisplayCommandHelp(string command, string helpText)
        {
            // The header writes the prefix literally and puts the command in single quotes. The
            // help text follows on its own prefixed line.
            Console.WriteLine($"sala>=> Help for '{command}':");
            Console.WriteLine($"{INFO_PREFIX}{helpText}");
        }

        /// <summary>
        /// Displays success message for command execution
        /// </summary>
        public void DisplaySuccess(string message)
        {
            Console.WriteLine($"{INFO_PREFIX}{message}");
        }

        /// <summary>
        /// Displays command result with proper formatting
        /// </summary>
        public void DisplayResult(string result)
        {
            Console.WriteLine($"{INFO_PREFIX}{result}");
        }

        /// <summary>
        /// Displays connection status
        /// </summary>
        public void DisplayConnectionStatus(string deviceIp, bool connected)
        {
            // Example: connected false prints "sala>=> Disconnected: " followed by deviceIp.
            var status = connected ? "Connected" : "Disconnected";
            Console.WriteLine($"{INFO_PREFIX}{status}: {deviceIp}");
        }
    }
}
