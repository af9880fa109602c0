/*
 * Prints plain console output without prefixes, meant for scripted use where the process exit code
 * signals failure. HandleException logs every failure under "CMD", prints by severity, and sets
 * Environment.ExitCode to 1 for Error and Critical. Warnings leave the code unchanged, and Info
 * prints nothing. The exception message is reduced to a short "operation: category" form by
 * checking the exception type and keywords in a fixed order. Environment.ExitCode keeps the last
 * value written, so a later DisplaySuccess or SetExitCode replaces an earlier 1.
 */
using System;
using System.Collections.Generic;

namespace ixteVia.Services
{
    /// <summary>
    /// Error Handler Service for CMD mode (Console output with proper exit codes)
    /// </summary>
    public class CmdErrorHandler : ErrorHandlerService
    {
        /// <summary>
        /// Display error message to console
        /// </summary>
        public override void DisplayError(string message)
        {
            // Errors and warnings go to standard output like everything else, with only a word
            // prefix to tell them apart.
            Console.WriteLine($"Error: {message}");
        }

        /// <summary>
        /// Display warning message to console
        /// </summary>
        public override void DisplayWarning(string message)
        {
            Console.WriteLine($"Warning: {message}");
        }

        /// <summary>
        /// Display info message to console
        /// </summary>
        public override void DisplayInfo(string message)
        {
            // Info is printed without a prefix, which matches DisplayResult.
            Console.WriteLine(message);
        }

        /// <summary>
        /// Get UI mode name
        /// </summary>
        protected override string GetUIModeName() => "CMD";

        /// <summary>
        /// Handle exception with CMD-specific behavior (sets exit codes)
        /// </summary>
        public override void HandleException(Exception ex, string operation, 
            Dictionary<string, object>? context = null)
        {
            string userMessage = GetUserFriendlyMessage(ex, operation);
            ErrorSeverity severity = DetermineErrorSeverity(ex);

            // Log the error
            LogError("CMD", $"{operation} failed", ex, CreateErrorContext(operation, context));

            // Handle based on severity
            switch (severity)
            {
                case ErrorSeverity.Critical:
                    DisplayError(userMessage);
                    // Critical and Error share the same display and exit code; they are split into
                    // two cases but behave the same.
                    Environment.ExitCode = 1; // Set non-zero exit code for critical errors
                    break;

                case ErrorSeverity.Error:
                    DisplayError(userMessage);
                    Environment.ExitCode = 1; // Set non-zero exit code for errors
                    break;

                // A warning prints but leaves any earlier exit code in place, so an earlier
                // failure still stands.
                case ErrorSeverity.Warning:
                    DisplayWarning(userMessage);
                    // Don't change exit code for warnings
                    break;

                // Info exceptions are logged above but produce no console output and no exit-code
                // change.
                case ErrorSeverity.Info:
                    break;
            }
        }

        /// <summary>
        /// Display success message
        /// </summary>
        public void DisplaySuccess(string message)
        {
            // Writing 0 here clears a 1 left by an earlier error in the same run.
            Console.WriteLine(message);
            Environment.ExitCode = 0; // Set success exit code
        }

        /// <summary>
        /// Display result without any prefix/formatting (for GET commands)
        /// </summary>
        public void DisplayResult(string result)
        {
            // No prefix or extra text is added, so the output contains only the value itself.
            Console.WriteLine(result);
        }

        /// <summary>
        /// Set specific exit code
        /// </summary>
        public void SetExitCode(int exitCode)
        {
            // Writes the value directly with no range check, so any int is accepted.
            Environment.ExitCode = exitCode;
        }

        /// <summary>
        /// Get user-friendly message for CMD mode (more concise)
        /// </summary>
        public override string GetUserFriendlyMessage(Exception ex, string operation)
        {
            // CMD mode needs concise messages for scripting
            var operationMessage = GetOperationMessage(operation);

            // Checks run in order and the first match wins. Example: a message containing both
            // "network" and "timeout" becomes "…: Network error". The type test catches HTTP
            // failures whatever their message says.
            if (ex is System.Net.Http.HttpRequestException || ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
            {
                return $"{operationMessage}: Network error";
            }

            // Matches a TimeoutException or any message containing "timeout" in any letter case.
            if (ex is TimeoutException || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                return $"{operationMessage}: Timeout";
            }

            // "404" is a plain substring match, so any message containing those digits, such as a
            // count or a port, is also reported as "Not supported".
            if (ex.Message.Contains("404") || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return $"{operationMessage}: Not supported";
            }

            // Either keyword, in any letter case, is reported as "Access denied".
            if (ex.Message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) || 
                ex.Message.Contains("forbidden", StringComparison.OrdinalIgnoreCase))
            {
                // Each category is appended to GetOperationMessage's text after a colon.
                return $"{operationMessage}: Access denied";
            }

            // For CMD mode, keep it brief
            return operationMessage;
        }
    }
}
