/*
 * Keeps one long-lived HttpClient per speaker address, plus one general-purpose client, in a
 * shared static dictionary, and runs JSON requests through them with uniform logging. GetClient
 * and GetGeneralClient hand out cached clients, and Cleanup disposes them all at shutdown.
 * HttpRequestExecutor sends a request on the client it is given, logs the outcome and converts the
 * body to the requested type. Non-success status codes come back as null, while transport failures
 * and timeouts are logged and rethrown, so callers must handle both outcomes.
 * ExecutePlaybackCommandAsync builds on this and turns a null result into an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ixteVia.Models;

namespace ixteVia.Services
{
    /// <summary>
    /// Shared HTTP client service to prevent socket exhaustion
    /// </summary>
    public static class HttpClientService
    {
        /// <summary>
        /// Speaker clients are keyed by the prefixed device address and the general client by the
        /// fixed key _general, so both kinds share one store and one Cleanup.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HttpClient> _clients = new();
        /// <summary>
        /// Serializes the client-building factories below; it does not guard dictionary reads or
        /// removals.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Get or create an HTTP client for a specific Devialet IP
        /// </summary>
        public static HttpClient GetClient(string deviceIp)
        {
            // The address is used verbatim, so two spellings of the same speaker yield two
            // separate clients.
            var key = $"devialet_{deviceIp}";
            
            if (_clients.TryGetValue(key, out var existingClient))
            {
                // Check if client has been disposed
                try
                {
                    // Reading a property serves as the probe; only an ObjectDisposedException
                    // leads to the entry being removed and a fresh client being built below.
                    _ = existingClient.Timeout;
                    return existingClient;
                }
                catch (ObjectDisposedException)
                {
                    _clients.TryRemove(key, out _);
                }
            }

            return _clients.GetOrAdd(key, _ => 
            {
                lock (_lock)
                {
                    // Speaker clients time out after 3 seconds, so an unreachable device shows up
                    // quickly as a TaskCanceledException in ExecuteAsync.
                    var httpClient = new HttpClient
                    {
                        Timeout = TimeSpan.FromSeconds(AppConstants.UI.API_TIMEOUT_SECONDS)
                    };
                    // Clearing before adding leaves exactly one Accept value, application/json, on
                    // every request sent from this client.
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));
                    return httpClient;
                }
            });
        }

        /// <summary>
        /// Get a shared general-purpose HTTP client
        /// </summary>
        public static HttpClient GetGeneralClient()
        {
            return _clients.GetOrAdd("_general", _ =>
            {
                lock (_lock)
                {
                    // The general client gets a 30 second timeout and no default Accept header.
                    return new HttpClient
                    {
                        Timeout = TimeSpan.FromSeconds(30)
                    };
                }
            });
        }

        /// <summary>
        /// Clean up all HTTP clients on application shutdown
        /// </summary>
        public static void Cleanup()
        {
            // Dispose errors are swallowed so that one failing client cannot stop the rest from
            // being released; afterwards the dictionary is empty, and the next GetClient call
            // builds new clients.
            foreach (var client in _clients.Values)
            {
                try
                {
                    client.Dispose();
                }
                catch { }
            }
            _clients.Clear();
        }
    }

    /// <summary>
    /// Helper class for HTTP request execution with consistent error handling
    /// </summary>
    internal static class HttpRequestExecutor
    {
        /// <summary>
        /// T must be a reference type. The result is the raw body when T is string, a
        /// JSON-deserialized object for other types, or null for a non-success status or for a
        /// successful empty or whitespace body with a non-string type.
        /// </summary>
        public static async Task<T> ExecuteAsync<T>(
            HttpClient client,
            string endpoint,
            HttpMethod method,
            object payload = null,
            string operation = null) where T : class
        {
            // Started before the request is built, so every logged Duration covers serialization
            // and the full network round trip.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            HttpResponseMessage response = null;

            try
            {
                var request = new HttpRequestMessage(method, endpoint);
                
                // A payload is serialized only for POST and PUT; for GET and other methods it is
                // silently ignored.
                if (payload != null && (method == HttpMethod.Post || method == HttpMethod.Put))
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                    request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    LoggingService.Debug("HTTP", $"{method} {endpoint}", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["Payload"] = json,
                        ["Operation"] = operation ?? "Unknown"
                    });
                }
                else
                {
                    LoggingService.Debug("HTTP", $"{method} {endpoint}", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["Operation"] = operation ?? "Unknown"
                    });
                }

                // ConfigureAwait(false) lets the rest of the method continue on a pool thread
                // rather than on the caller's synchronization context.
                response = await client.SendAsync(request).ConfigureAwait(false);
                
                if (response.IsSuccessStatusCode)
                {
                    // The body is read into a string before the finally block disposes the
                    // response, so nothing returned depends on the response staying open.
                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LoggingService.Debug("HTTP", $"Request successful", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["StatusCode"] = (int)response.StatusCode,
                        ["Duration"] = stopwatch.ElapsedMilliseconds,
                        ["Operation"] = operation ?? "Unknown"
                    });

                    // Handle different response types
                    if (typeof(T) == typeof(string))
                    {
                        // When T is string, the raw body is returned; an empty body gives an empty
                        // string rather than null.
                        return content as T;
                    }
                    else if (typeof(T) == typeof(bool))
                    {
                        return true as T;
                    }
                    else if (!string.IsNullOrWhiteSpace(content))
                    {
                        // Deserialization errors get no special handling here; they reach the
                        // general catch, where they are logged as unexpected and rethrown.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(content);
                    }

                    return null;
                }
                else
                {
                    // Failure bodies are read only for the warning log; callers see nothing but
                    // null.
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LoggingService.Warning("HTTP", $"Request failed: {response.StatusCode}", null, 
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["StatusCode"] = (int)response.StatusCode,
                            ["Error"] = errorContent,
                            ["Duration"] = stopwatch.ElapsedMilliseconds,
                            ["Operation"] = operation ?? "Unknown"
                        });
                    
                    return null;
                }
            }
            catch (HttpRequestException httpEx)
            {
                LoggingService.Error("HTTP", "Network error", httpEx, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Duration"] = stopwatch.ElapsedMilliseconds,
                    ["Operation"] = operation ?? "Unknown"
                });
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (TaskCanceledException canceledEx)
            {
                // HttpClient reports an elapsed Timeout as a TaskCanceledException, so timeouts
                // are logged as warnings rather than errors.
                LoggingService.Warning("HTTP", "Request timeout", canceledEx, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Duration"] = stopwatch.ElapsedMilliseconds,
                    ["Operation"] = operation ?? "Unknown"
                });
                throw;
            }
            catch (Exception ex)
            {
                LoggingService.Error("HTTP", "Unexpected error", ex, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Duration"] = stopwatch.ElapsedMilliseconds,
                    ["Operation"] = operation ?? "Unknown"
                });
                throw;
            }
            finally
            {
                // Runs on every path, including rethrows; response is null only if SendAsync
                // threw.
                response?.Dispose();
            }
        }

        public static Task<T> GetAsync<T>(HttpClient client, string endpoint, string operation = null) where T : class
        {
            return ExecuteAsync<T>(client, endpoint, HttpMethod.Get, null, operation);
        }

        public static Task<T> PostAsync<T>(HttpClient client, string endpoint, object payload = null, string operation = null) where T : class
        {
            return ExecuteAsync<T>(client, endpoint, HttpMethod.Post, payload, operation);
        }

        /// <summary>
        /// Example: command pause with friendly name Pause posts to
        /// {baseUrl}/sources/current/playback/pause with no body. A non-success status becomes null
        /// and then an InvalidOperationException, while a success with an empty body yields an
        /// empty string and counts as sent.
        /// </summary>
        public static async Task ExecutePlaybackCommandAsync(HttpClient client, string baseUrl, string command, string friendlyName)
        {
            var endpoint = $"{baseUrl}/sources/current/playback/{command}";
            var result = await ExecuteAsync<string>(client, endpoint, HttpMethod.Post, null, friendlyName);
            
            if (result == null)
            {
                throw new InvalidOperationException($"{friendlyName} command failed");
            }

            LoggingService.Info("PLAYBACK", $"{friendlyName} command sent");
        }
    }

    /// <summary>
    /// Result of error handling operation
    /// </summary>
    public class ErrorHandlingResult
    {
        /// <summary>
        /// Carries the outcome of handling an error; Severity defaults to Error, UserMessage
        /// defaults to an empty string, and AdditionalData stays null until set.
        /// </summary>
        public bool IsHandled { get; set; }
        public bool ShouldRetry { get; set; }
        public ErrorSeverity Severity { get; set; } = ErrorSeverity.Error;
        public string UserMessage { get; set; } = string.Empty;
        public System.Collections.Generic.Dictionary<string, object> AdditionalData { get; set; }
    }
}
