/*
 * Talks to one speaker over its HTTP control API (port 80, /ipcontrol/v1) through the shared
 * client from HttpClientService. Device calls go to devices/current and volume, night mode and
 * Bluetooth to systems/current; sources and playback go to the chosen namespace's current target
 * (for example groups/current/sources/current). The namespace is the one given, else the
 * configured preferred one, and InitializeAsync detects it when none was given. A reply holding
 * an "error" object becomes a DevialetApiException. After five requests in a row that get no
 * answer, calls fail fast for 30 seconds or until ResetCircuitBreaker.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ixteVia.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ixteVia.Services
{
    /// <summary>
    /// Controller for one speaker's IP control API
    /// </summary>
    public class DevialetController : IDeviceApiService
    {
        private const int CIRCUIT_FAILURE_THRESHOLD = 5;
        private static readonly TimeSpan CircuitOpenTime = TimeSpan.FromSeconds(30);
        private const string VolumePath = "systems/current/sources/current/soundControl/volume";
        private static string NightModePath => $"systems/current/settings/{AppConstants.ApiEndpoints.NightModePaths[0]}";

        /// <summary>
        /// Shared per-address client; it belongs to HttpClientService, so Dispose leaves it open.
        /// </summary>
        private readonly HttpClient _client;
        private readonly string _baseUrl;
        /// <summary>
        /// False when the caller passed no namespace, which lets InitializeAsync detect one.
        /// </summary>
        private readonly bool _namespaceGiven;
        private readonly object _circuitLock = new object();
        private int _consecutiveFailures;
        private DateTime _lastFailure;

        public DevialetController(string ip, DevialetNamespace? ns = null)
        {
            DeviceIp = ip;
            _namespaceGiven = ns.HasValue;
            Namespace = ns ?? ConfigManager.Config.PreferredNamespace;
            _client = HttpClientService.GetClient(ip);
            _baseUrl = $"http://{ip}/ipcontrol/v1";
        }

        public string DeviceIp { get; }

        public DevialetNamespace Namespace { get; private set; }

        /// <summary>
        /// Path of the namespace's current target, e.g. "groups/current".
        /// </summary>
        private string Target => $"{Namespace.ToString().ToLowerInvariant()}/current";

        public async Task<bool> TestConnectivityAsync()
        {
            try
            {
                return await GetDeviceInfoAsync() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the speaker does not answer; without a given
        /// namespace, takes the first one whose current source answers.
        /// </summary>
        public async Task InitializeAsync()
        {
            DeviceApiResponse? info;
            try
            {
                info = await GetDeviceInfoAsync();
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                throw new InvalidOperationException($"Device at {DeviceIp} did not respond: {ex.Message}", ex);
            }
            if (info == null)
                throw new InvalidOperationException($"Device at {DeviceIp} did not answer the IP control API");

            if (!_namespaceGiven)
            {
                foreach (DevialetNamespace ns in Enum.GetValues(typeof(DevialetNamespace)))
                {
                    try
                    {
                        var path = $"{ns.ToString().ToLowerInvariant()}/current/sources/current";
                        if (await SendAsync<CurrentSourceState>(HttpMethod.Get, path, null, "Detect namespace") != null)
                        {
                            Namespace = ns;
                            break;
                        }
                    }
                    catch (DevialetApiException)
                    {
                        // The speaker answered for this namespace, just not with a source
                        Namespace = ns;
                        break;
                    }
                }
            }
            LoggingService.Info("CONTROLLER", $"Initialized {DeviceIp}", new Dictionary<string, object>
            {
                ["Namespace"] = Namespace.ToString()
            });
        }

        public Task<DeviceApiResponse?> GetDeviceInfoAsync() =>
            SendAsync<DeviceApiResponse>(HttpMethod.Get, "devices/current", null, "Get device info");

        public async Task<List<Source>> GetSourcesAsync() =>
            (await SendAsync<SourcesWrapper>(HttpMethod.Get, $"{Target}/sources", null, "Get sources"))?.Sources
            ?? new List<Source>();

        public Task<List<Source>> GetAllSourcesAsync() => GetSourcesAsync();

        public Task<CurrentSourceState?> GetStatusAsync() =>
            SendAsync<CurrentSourceState>(HttpMethod.Get, $"{Target}/sources/current", null, "Get status");

        public async Task<string?> GetCurrentSourceIdAsync() => (await GetStatusAsync())?.Source?.SourceId;

        public Task SetSourceAsync(string sourceId) =>
            CommandAsync($"{Target}/sources/{Uri.EscapeDataString(sourceId)}/playback/play", new { }, "Set source");

        public Task PlayAsync() => PlaybackAsync("play", "Play");

        public Task PauseAsync() => PlaybackAsync("pause", "Pause");

        public Task NextTrackAsync() => PlaybackAsync("next", "Next track");

        public Task PreviousTrackAsync() => PlaybackAsync("previous", "Previous track");

        public Task MuteAsync() => PlaybackAsync("mute", "Mute");

        public Task UnmuteAsync() => PlaybackAsync("unmute", "Unmute");

        public async Task ToggleMuteAsync()
        {
            var status = await GetStatusAsync();
            if (status?.MuteState?.ToLower() == "muted")
                await UnmuteAsync();
            else
                await MuteAsync();
        }

        public async Task<int> GetVolumeAsync()
        {
            var info = await SendAsync<VolumeInfo>(HttpMethod.Get, VolumePath, null, "Get volume");
            if (info == null)
                throw new InvalidOperationException("API Error: volume not available");
            return info.Volume;
        }

        public Task SetVolumeAsync(int volume) => CommandAsync(VolumePath, new { volume }, "Set volume");

        public Task VolumeUpAsync() => CommandAsync($"{VolumePath}Up", new { }, "Volume up");

        public Task VolumeDownAsync() => CommandAsync($"{VolumePath}Down", new { }, "Volume down");

        /// <summary>
        /// Null when the speaker offers no night mode setting.
        /// </summary>
        public async Task<bool?> GetNightModeAsync()
        {
            var reply = await SendAsync<JObject>(HttpMethod.Get, NightModePath, null, "Get night mode");
            var value = reply?["nightMode"]?.ToString();
            return value == null ? (bool?)null : value == "on";
        }

        public Task SetNightModeAsync(bool enabled) =>
            CommandAsync(NightModePath, new { nightMode = enabled ? "on" : "off" }, "Set night mode");

        /// <summary>
        /// False when the speaker refuses; no answer at all throws.
        /// </summary>
        public async Task<bool> StartBluetoothAdvertisingAsync()
        {
            try
            {
                return await SendAsync<string>(HttpMethod.Post, "systems/current/bluetooth/startAdvertising", new { }, "Bluetooth advertising") != null;
            }
            catch (DevialetApiException ex)
            {
                LoggingService.Warning("BLUETOOTH", $"Advertising refused: {ex.ErrorCode}", ex);
                return false;
            }
        }

        public Task PowerOffAsync() => CommandAsync("devices/current/powerOff", new { }, "Power off");

        public Task RestartAsync() => CommandAsync("devices/current/restart", new { }, "Restart");

        /// <summary>
        /// Closes the circuit so the next call reaches the speaker again.
        /// </summary>
        public void ResetCircuitBreaker()
        {
            lock (_circuitLock) _consecutiveFailures = 0;
        }

        /// <summary>
        /// Nothing of its own to release: the HttpClient is shared and stays open.
        /// </summary>
        public void Dispose()
        {
        }

        private Task PlaybackAsync(string command, string operation) =>
            CommandAsync($"{Target}/sources/current/playback/{command}", new { }, operation);

        /// <summary>
        /// Sends a POST whose refusal (non-success status) throws.
        /// </summary>
        private async Task CommandAsync(string path, object payload, string operation)
        {
            if (await SendAsync<string>(HttpMethod.Post, path, payload, operation) == null)
                throw new InvalidOperationException($"API Error: {operation} failed");
            LoggingService.Info("CONTROLLER", $"{operation} sent to {DeviceIp}");
        }

        /// <summary>
        /// Null for a non-success status; an "error" object in the reply throws
        /// DevialetApiException; no answer throws and counts towards the circuit breaker.
        /// </summary>
        private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? payload, string operation) where T : class
        {
            lock (_circuitLock)
            {
                if (_consecutiveFailures >= CIRCUIT_FAILURE_THRESHOLD && DateTime.Now - _lastFailure < CircuitOpenTime)
                    throw new InvalidOperationException($"Device at {DeviceIp} is not responding (circuit open)");
            }

            string? body;
            try
            {
                body = await HttpRequestExecutor.ExecuteAsync<string>(_client, $"{_baseUrl}/{path}", method, payload, operation);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                lock (_circuitLock)
                {
                    _consecutiveFailures++;
                    _lastFailure = DateTime.Now;
                }
                throw;
            }
            lock (_circuitLock) _consecutiveFailures = 0;

            if (string.IsNullOrWhiteSpace(body))
                return body as T;
            var error = JsonConvert.DeserializeObject<DevialetApiError>(body);
            if (error?.HasError == true)
                throw new DevialetApiException(error.Error!);
            return typeof(T) == typeof(string) ? body as T : JsonConvert.DeserializeObject<T>(body);
        }
    }
}
