/*
 * Defines the contract for central error handling. One implementation is expected to log
 * exceptions with optional key-value context, turn them into readable messages, and show error,
 * warning or info notices to the user. Only the interface and a severity enum are declared here,
 * so what each method does depends on the implementing class. ErrorSeverity is a separate enum
 * from LogLevel, and their numbers differ.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;

namespace ixteVia.Services
{
    /// <summary>
    /// Interface for centralized error handling service
    /// </summary>
    public interface IErrorHandler
    {
        /// <summary>
        /// Handle an exception with proper logging and user notification
        /// </summary>
        /// <param name="ex">The exception to handle</param>
        /// <param name="operation">Description of the operation that failed</param>
        /// <param name="context">Additional context information</param>
        void HandleException(Exception ex, string operation, Dictionary<string, object>? context = null);

        /// <summary>
        /// Get user-friendly error message for display
        /// </summary>
        /// <param name="ex">The exception</param>
        /// <param name="operation">Description of the operation</param>
        /// <returns>User-friendly error message</returns>
        string GetUserFriendlyMessage(Exception ex, string operation);

        /// <summary>
        /// Log an error with context
        /// </summary>
        /// <param name="category">Log category</param>
        /// <param name="message">Error message</param>
        /// <param name="ex">Exception if any</param>
        /// <param name="context">Additional context</param>
        void LogError(string category, string message, Exception? ex = null, Dictionary<string, object>? context = null);

        /// <summary>
        /// Show error notification to user
        /// </summary>
        /// <param name="message">Error message to display</param>
        void DisplayError(string message);

        /// <summary>
        /// Show warning notification to user
        /// </summary>
        /// <param name="message">Warning message to display</param>
        void DisplayWarning(string message);

        /// <summary>
        /// Show info notification to user
        /// </summary>
        /// <param name="message">Info message to display</param>
        void DisplayInfo(string message);
    }

    /// <summary>
    /// Error severity levels
    /// </summary>
    public enum ErrorSeverity
    {
        /// <summary>
        /// Info is 0 and Critical is 3. Note that Error is 2 here but 4 in LogLevel, so casting
        /// between the two enums by number gives the wrong level.
        /// </summary>
        Info,
        Warning,
        Error,
        Critical
    }

}
