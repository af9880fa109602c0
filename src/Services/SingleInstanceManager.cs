/*
 * Lets a second copy hand its command-line arguments to the copy already running, over a local
 * named pipe. The running copy calls StartIpcServer, which loops on a thread-pool task: it accepts
 * one client at a time, reads a JSON IpcMessage and raises CommandLineArgsReceived for
 * CommandLineArgs messages. It then waits for the next client until StopIpcServer cancels it. A
 * new copy calls SendArgsToRunningInstanceAsync; false means no server accepted the connection or
 * the send failed.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ixteVia.Services;
using ixteVia.UI;

namespace ixteVia.Services
{
    /// <summary>
    /// Manages single instance enforcement and command line argument forwarding via IPC
    /// </summary>
    public static class SingleInstanceManager
    {
        private const string PIPE_NAME = "ixteVia_IPC";
        /// <summary>
        /// Shared between the server loop and StopIpcServer, which may close it from another
        /// thread; each loop pass creates and disposes its own instance.
        /// </summary>
        private static NamedPipeServerStream? _pipeServer;
        private static CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Event fired when command line arguments are received from another instance
        /// </summary>
        public static event Action<string[]> ? CommandLineArgsReceived;

        /// <summary>
        /// Start the IPC server to listen for command line arguments from other instances
        /// </summary>
        public static void StartIpcServer()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // The task is not kept, so the server is stopped only through the token.
            Task.Run(async () => await RunIpcServerAsync(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Stop the IPC server
        /// </summary>
        public static void StopIpcServer()
        {
            // Cancelling ends a pending WaitForConnectionAsync or ReadAsync with
            // OperationCanceledException, which breaks the server loop. Closing the pipe under a
            // pass that is handling a client ends it with another error, which breaks it too.
            _cancellationTokenSource?.Cancel();
            _pipeServer?.Close();
            _pipeServer?.Dispose();
            _pipeServer = null;
        }

        /// <summary>
        /// Attempt to send command line arguments to the running instance
        /// </summary>
        /// <param name="args">Command line arguments to send</param>
        /// <returns>True if successfully sent to running instance</returns>
        public static async Task<bool> SendArgsToRunningInstanceAsync(string[] args)
        {
            try
            {
                // Try to connect to the running instance
                using var pipeClient = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out);
                // Throws TimeoutException after 2000 ms if no server is listening, which the catch
                // turns into false.
                await pipeClient.ConnectAsync(2000); // 2 second timeout

                // Create message with command line args
                var message = new IpcMessage
                {
                    Type = "CommandLineArgs",
                    Arguments = args,
                    Timestamp = DateTime.UtcNow
                };

                var jsonMessage = JsonConvert.SerializeObject(message);
                var messageBuffer = Encoding.UTF8.GetBytes(jsonMessage);

                // Send the message
                await pipeClient.WriteAsync(messageBuffer, 0, messageBuffer.Length);
                await pipeClient.FlushAsync();

                LoggingService.Info("IPC", $"Successfully sent {args.Length} arguments to running instance");
                return true;
            }
            catch (Exception ex)
            {
                // Logged only at Debug level, with the full exception text carried in the data
                // dictionary.
                LoggingService.Debug("IPC", "Failed to send arguments to running instance", new System.Collections.Generic.Dictionary<string, object> { ["Exception"] = ex.ToString() });
                return false;
            }
        }

        private static async Task RunIpcServerAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A limit of one instance means a second server pipe with this name cannot be
                    // created while this one exists.
                    _pipeServer = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In, 1, PipeTransmissionMode.Byte);

                    LoggingService.Debug("IPC", "IPC server waiting for connection...");
                    await _pipeServer.WaitForConnectionAsync(cancellationToken);
                    LoggingService.Debug("IPC", "IPC client connected");

                    // Read the message: the client closes its end once it has written, so the
                    // reads go on until the end, however many chunks the message came in.
                    var buffer = new byte[4096];
                    var received = new System.IO.MemoryStream();
                    int bytesRead;
                    while ((bytesRead = await _pipeServer.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        received.Write(buffer, 0, bytesRead);
                    }

                    if (received.Length > 0)
                    {
                        var jsonMessage = Encoding.UTF8.GetString(received.ToArray());
                        // DeserializeObject returns null for input such as "null"; malformed JSON
                        // throws into the general catch, which logs and waits a second before
                        // listening again.
                        var message = JsonConvert.DeserializeObject<IpcMessage>(jsonMessage);

                        if (message?.Type == "CommandLineArgs" && message.Arguments != null)
                        {
                            LoggingService.Info("IPC", $"Received {message.Arguments.Length} command line arguments from another instance");

                            // Notify subscribers
                            CommandLineArgsReceived?.Invoke(message.Arguments);
                        }
                    }

                    // Drops the client before the finally disposes the pipe; the next pass creates
                    // a fresh server instance.
                    _pipeServer.Disconnect();
                }
                catch (Exception ex) when (ex is OperationCanceledException || cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("IPC", "IPC server encountered an error", ex);
                    await Task.Delay(1000, cancellationToken); // Brief delay before retrying
                }
                finally
                {
                    // Runs on every pass, including after cancellation, so no pipe handle outlives
                    // its pass.
                    _pipeServer?.Dispose();
                    _pipeServer = null;
                }
            }

            LoggingService.Debug("IPC", "IPC server stopped");
        }

        /// <summary>
        /// IPC message structure for communication between instances
        /// </summary>
        private class IpcMessage
        {
            public string Type { get; set; } = string.Empty;
            public string[]? Arguments { get; set; }
            public DateTime Timestamp { get; set; }
        }
    }
}
