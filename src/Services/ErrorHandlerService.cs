/*
 * Turns exceptions and device error codes into short user-facing messages and a severity, logs
 * them, and routes each message to one of three display methods that a concrete UI mode supplies.
 * HandleException is the main path: it builds the message from an operation prefix plus an
 * exception-specific suffix, grades the exception, logs it through LoggingService, then calls
 * DisplayError, DisplayWarning or DisplayInfo. A second public method takes structured error
 * codes, logs them with a context from CreateErrorContext and always displays as an error. Every
 * step is virtual, so a subclass can change wording or grading without touching the dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Base implementation of error handler that provides shared error processing logic.
    /// Mode-specific implementations only need to implement display methods.
    /// </summary>
    public abstract class ErrorHandlerService : IErrorHandler
    {
        // Display methods that must be implemented by each UI mode
        public abstract void DisplayError(string message);
        public abstract void DisplayWarning(string message);
        public abstract void DisplayInfo(string message);
        /// <summary>
        /// Its result is written under the key UIMode into every context that CreateErrorContext
        /// builds.
        /// </summary>
        protected abstract string GetUIModeName();

        /// <summary>
        /// Shared error handling logic for all UI modes
        /// </summary>
        public virtual void HandleException(Exception ex, string operation, Dictionary<string, object>? context = null)
        {
            // Message and severity are worked out separately from the same exception, so a type
            // can get a specific message yet default grading. A 504 GatewayTimeout, for example,
            // reads "Device not responding" but has no severity case and grades as Error.
            var userMessage = GetUserFriendlyMessage(ex, operation);
            var severity = DetermineErrorSeverity(ex);

            // Log the error
            LogError("ErrorHandler", $"{operation} failed", ex, context);

            // Display to user based on severity
            switch (severity)
            {
                // Logging has already happened by this point, always at Error level because ex is
                // non-null, and with the caller's context as given rather than one from
                // CreateErrorContext. Critical and Error share one display; the base
                // DetermineErrorSeverity never returns Critical, so that case is reached only
                // through an override.
                case ErrorSeverity.Critical:
                case ErrorSeverity.Error:
                    DisplayError(userMessage);
                    break;
                case ErrorSeverity.Warning:
                    DisplayWarning(userMessage);
                    break;
                // NotSupportedException and HTTP 404 land here, so an unsupported feature is shown
                // as information rather than as an error.
                case ErrorSeverity.Info:
                    DisplayInfo(userMessage);
                    break;
            }
        }

        /// <summary>
        /// Convert technical exceptions to user-friendly messages
        /// </summary>
        public virtual string GetUserFriendlyMessage(Exception ex, string operation)
        {
            // The prefix comes from an exact, case-sensitive lookup of the operation name. For
            // example, "volume up" with an HTTP 404 gives "Volume adjustment failed: Feature not
            // supported by device".
            var operationMessage = GetOperationMessage(operation);

            // Arms are tested top to bottom and the first matching type wins, and derived types
            // match their base arm: an ArgumentNullException takes the ArgumentException text. An
            // HttpRequestException without a status code, where no response was received, suggests
            // checking the network, while an unlisted code shows its number, such as "HTTP 418
            // error". The device API exception arm uses the raw operation name, not the prefix. An
            // InvalidOperationException gets its own message only when that message starts with
            // "API Error"; otherwise it falls to the generic "Please try again." text.
            return ex switch
            {
                HttpRequestException httpEx => httpEx.StatusCode switch
                {
                    System.Net.HttpStatusCode.NotFound => $"{operationMessage}: Feature not supported by device",
                    System.Net.HttpStatusCode.Unauthorized => $"{operationMessage}: Access denied",
                    System.Net.HttpStatusCode.Forbidden => $"{operationMessage}: Access denied", 
                    System.Net.HttpStatusCode.BadRequest => $"{operationMessage}: Invalid request",
                    System.Net.HttpStatusCode.InternalServerError => $"{operationMessage}: Device error",
                    System.Net.HttpStatusCode.ServiceUnavailable => $"{operationMessage}: Device temporarily unavailable",
                    System.Net.HttpStatusCode.GatewayTimeout => $"{operationMessage}: Device not responding",
                    _ => httpEx.StatusCode.HasValue 
                        ? $"{operationMessage}: HTTP {(int)httpEx.StatusCode} error"
                        : $"{operationMessage}: Check network connection"
                },
                
                SocketException socketEx => socketEx.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => $"{operationMessage}: Device refused connection",
                    SocketError.HostUnreachable => $"{operationMessage}: Device unreachable",
                    SocketError.NetworkUnreachable => $"{operationMessage}: Network unreachable",
                    SocketError.TimedOut => $"{operationMessage}: Connection timed out",
                    _ => $"{operationMessage}: Network error"
                },
                
                TimeoutException => $"{operationMessage}: Device not responding",
                
                TaskCanceledException => $"{operationMessage}: Operation timed out",
                
                // Handle Devialet API structured errors with specific messaging
                DevialetApiException devialetEx => GetDevialetApiErrorMessage(devialetEx.ErrorCode, operation),
                
                // Handle API Error InvalidOperationExceptions from DevialetApiService
                InvalidOperationException invalidOpEx when invalidOpEx.Message.StartsWith("API Error") => 
                    $"{operationMessage}: {invalidOpEx.Message}",
                
                NotSupportedException => $"{operationMessage}: Operation not supported",
                
                UnauthorizedAccessException => $"{operationMessage}: Access denied",
                
                ArgumentException => $"{operationMessage}: Invalid parameters",
                
                _ => $"{operationMessage}. Please try again."
            };
        }

        /// <summary>
        /// Log error with context information
        /// </summary>
        public virtual void LogError(string category, string message, Exception? ex = null, Dictionary<string, object>? context = null)
        {
            // With an exception the record is logged at Error level, and without one the same text
            // is logged at Warning level, so callers choose the level by passing or omitting ex.
            if (ex != null)
            {
                LoggingService.Error(category, message, ex, context);
            }
            else
            {
                LoggingService.Warning(category, message, null, context);
            }
        }

        /// <summary>
        /// Get operation-specific message prefix
        /// </summary>
        protected virtual string GetOperationMessage(string operation)
        {
            // Matching is exact and case-sensitive: "volume up" maps to "Volume adjustment
            // failed", but "Volume Up" falls to the default and becomes "Volume Up failed".
            return operation switch
            {
                "volume" or "volume up" or "volume down" => "Volume adjustment failed",
                "playback" or "play" or "pause" => "Playback control failed",
                "next track" or "previous track" => "Track navigation failed",
                "unmute" or "mute" => "Mute control failed",
                "discovery" => "Device discovery failed",
                "connection" or "connection test" => "Connection failed",
                "set source" or "source switch" => "Failed to switch source",
                "source list" or "get sources" => "Failed to get source list",
                "status" or "get status" => "Failed to get device status",
                "device info" => "Failed to get device information",
                "equalizer" => "Equalizer adjustment failed",
                "night mode" => "Night mode control failed",
                "bluetooth" => "Bluetooth control failed",
                "seek" => "Failed to seek to position",
                _ => $"{operation} failed"
            };
        }

        /// <summary>
        /// Determine error severity based on exception type
        /// </summary>
        protected virtual ErrorSeverity DetermineErrorSeverity(Exception ex)
        {
            // Grading follows exception type, with HTTP and socket errors refined by status or
            // error code. Anything unlisted is Error, including HTTP codes without a case and a
            // missing status. Any InvalidOperationException grades as Warning, even one whose
            // message text falls to the generic wording.
            return ex switch
            {
                NotSupportedException => ErrorSeverity.Info, // Not supported features are informational
                
                HttpRequestException httpEx => httpEx.StatusCode switch
                {
                    System.Net.HttpStatusCode.NotFound => ErrorSeverity.Info, // Not supported is informational
                    System.Net.HttpStatusCode.Unauthorized => ErrorSeverity.Error,
                    System.Net.HttpStatusCode.Forbidden => ErrorSeverity.Error,
                    System.Net.HttpStatusCode.BadRequest => ErrorSeverity.Warning,
                    System.Net.HttpStatusCode.InternalServerError => ErrorSeverity.Error,
                    System.Net.HttpStatusCode.ServiceUnavailable => ErrorSeverity.Warning,
                    _ => ErrorSeverity.Error
                },
                
                SocketException socketEx => socketEx.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => ErrorSeverity.Error,
                    SocketError.TimedOut => ErrorSeverity.Warning,
                    _ => ErrorSeverity.Error
                },
                
                TimeoutException => ErrorSeverity.Warning,
                
                TaskCanceledException => ErrorSeverity.Warning,
                
                ArgumentException => ErrorSeverity.Warning,
                
                InvalidOperationException => ErrorSeverity.Warning,
                
                UnauthorizedAccessException => ErrorSeverity.Error,
                
                _ => ErrorSeverity.Error
            };
        }

        /// <summary>
        /// Create error context for logging
        /// </summary>
        protected Dictionary<string, object> CreateErrorContext(string operation, Dictionary<string, object>? additionalContext = null)
        {
            // Base entries are set first; Timestamp is UTC and UIMode is asked of the subclass at
            // call time.
            var context = new Dictionary<string, object>
            {
                ["Operation"] = operation,
                ["Timestamp"] = DateTime.UtcNow,
                ["UIMode"] = GetUIModeName()
            };

            // Add any additional context
            if (additionalContext != null)
            {
                foreach (var kvp in additionalContext)
                {
                    // Indexer assignment lets additional entries overwrite base ones, so an extra
                    // "Operation" key replaces the operation argument instead of throwing as
                    // Dictionary.Add would.
                    context[kvp.Key] = kvp.Value;
                }
            }

            return context;
        }

        /// <summary>
        /// Handle specific Devialet API error with structured error information
        /// </summary>
        public virtual string HandleDevialetApiError(string errorCode, string operation, Dictionary<string, object>? details = null, string? message = null)
        {
            // Create error context for logging
            var context = CreateErrorContext(operation, new Dictionary<string, object>
            {
                ["DevialetErrorCode"] = errorCode,
                ["ErrorMessage"] = message ?? "No message provided",
                ["ErrorDetails"] = details ?? new Dictionary<string, object>()
            });

            // Log the Devialet API error
            LoggingService.Error("DEVIALET_API", $"{operation} failed with Devialet API error: {errorCode}", null, context);

            // Get user-friendly message
            var userMessage = GetDevialetApiErrorMessage(errorCode, operation);

            // Display error to user
            DisplayError(userMessage);

            // The text is always displayed as an error, whatever the code, and is also returned so
            // the caller can reuse it. The message argument is only logged, never shown. A missing
            // details dictionary is logged as an empty one.
            return userMessage;
        }

        /// <summary>
        /// Get user-friendly message for specific Devialet API error codes
        /// </summary>
        protected virtual string GetDevialetApiErrorMessage(string errorCode, string operation)
        {
            // Codes match exactly, and the raw operation text is spliced in rather than the
            // GetOperationMessage prefix. "SystemLeaderAbsent" with "volume up" gives "Cannot
            // volume up - main device is offline", and an unlisted code is echoed, as in "seek
            // failed with error: SomeCode".
            return errorCode switch
            {
                "SystemLeaderAbsent" => $"Cannot {operation} - main device is offline",
                "UnreachableDevices" => $"Some devices are not responding, {operation} may be incomplete", 
                "NoCurrentSource" => $"No source is currently selected to {operation}",
                "UnreachableSource" => $"Source device is not available for {operation}",
                "InvalidValue" => $"Invalid value provided for {operation}",
                "PlaybackNoStream" => $"No audio stream available to {operation} - check connections",
                "PlaybackOperationNotAvailable" => $"The {operation} function is not available for this source",
                "Timeout" => $"{operation} timed out - device not responding quickly enough",
                "Error" => $"{operation} failed - generic device error",
                _ => $"{operation} failed with error: {errorCode}"
            };
        }
    }
}
