/*
 * Finds speakers on the network. DiscoverAsync browses DNS-SD for _http._tcp hosts through
 * ZeroconfResolver for the time it is given, then asks each answering address for
 * /ipcontrol/v1/devices/current; only hosts that answer with a device are kept, each as its address
 * and the speaker's own device name (the host's DNS-SD name when the speaker gives none).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ixteVia.Models;
using Zeroconf;

namespace ixteVia.Services
{
    /// <summary>
    /// mDNS discovery of speakers, confirmed over their HTTP API
    /// </summary>
    public static class DeviceDiscoveryService
    {
        private const string ServiceType = "_http._tcp.local.";

        /// <summary>
        /// Browses for the given time and returns (ip, display name) for every confirmed speaker,
        /// in the order the hosts answered.
        /// </summary>
        public static async Task<List<(string ip, string modelName)>> DiscoverAsync(TimeSpan timeout)
        {
            var hosts = await ZeroconfResolver.ResolveAsync(ServiceType, timeout, retries: 2, retryDelayMilliseconds: 500);
            LoggingService.Info("DISCOVERY", $"mDNS browse answered by {hosts.Count} host(s)");

            var checks = hosts.Select(async host =>
            {
                try
                {
                    var info = await HttpRequestExecutor.GetAsync<DeviceApiResponse>(HttpClientService.GetClient(host.IPAddress),
                        $"http://{host.IPAddress}/ipcontrol/v1/devices/current", "Discovery");
                    if (info == null || string.IsNullOrEmpty(info.DeviceId))
                        return ((string ip, string modelName)?)null;
                    return (host.IPAddress, string.IsNullOrEmpty(info.DeviceName) ? host.DisplayName : info.DeviceName);
                }
                catch (Exception ex)
                {
                    LoggingService.Debug("DISCOVERY", $"{host.IPAddress} is not a speaker: {ex.Message}");
                    return null;
                }
            });
            var found = (await Task.WhenAll(checks)).Where(d => d != null).Select(d => d!.Value).ToList();
            LoggingService.Info("DISCOVERY", $"Discovery confirmed {found.Count} speaker(s)");
            return found;
        }
    }
}
