/*
 * Stand-in replacement for the Zeroconf package: the host and service shapes that
 * ZeroconfResolver.ResolveAsync hands back, with only the members ixteVia reads.
 */
using System.Collections.Generic;

namespace Zeroconf
{
    /// <summary>
    /// One answering host: the instance name it advertises, its address and its services keyed by
    /// service type (for example "_http._tcp.local.").
    /// </summary>
    public interface IZeroconfHost
    {
        string DisplayName { get; }
        string IPAddress { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    /// <summary>
    /// One advertised service: its port (from the SRV record) and its TXT key/value pairs.
    /// </summary>
    public interface IService
    {
        int Port { get; }
        IReadOnlyDictionary<string, string> Properties { get; }
    }

    internal class ZeroconfHost : IZeroconfHost
    {
        public string DisplayName { get; set; } = "";
        public string IPAddress { get; set; } = "";
        public Dictionary<string, IService> ServiceMap { get; } = new Dictionary<string, IService>();
        public IReadOnlyDictionary<string, IService> Services => ServiceMap;
    }

    internal class Service : IService
    {
        public int Port { get; set; }
        public Dictionary<string, string> PropertyMap { get; } = new Dictionary<string, string>();
        public IReadOnlyDictionary<string, string> Properties => PropertyMap;
    }
}
