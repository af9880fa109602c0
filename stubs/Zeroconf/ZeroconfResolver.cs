/*
 * Stand-in replacement for the Zeroconf package: sends DNS-SD PTR queries and reads the answers.
 * Queries go to the mDNS group 224.0.0.251:5353, or, when the IXTEVIA_MDNS_HOSTS environment
 * variable lists addresses (comma-separated), to port 5353 of each listed address instead. They
 * leave from an ephemeral port, so responders answer by unicast to that port. Each call listens
 * for the whole scan time and repeats the query every retryDelayMilliseconds, at most retries
 * times; repeated answers fold into the same host. IXTEVIA_MDNS_SCAN_MS, when set, caps that
 * scan time in milliseconds (the stand-ins on loopback answer at once).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Zeroconf
{
    public static class ZeroconfResolver
    {
        private const string ServicesName = "_services._dns-sd._udp.local";
        private const int PTR = 12, SRV = 33, TXT = 16, A = 1;

        /// <summary>
        /// Finds the hosts advertising a service type such as "_http._tcp.local.". Hosts are keyed
        /// by address; DisplayName is the instance name without the type.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default,
            int retries = 2, int retryDelayMilliseconds = 2000)
        {
            var type = protocol.TrimEnd('.');
            var hosts = new Dictionary<string, ZeroconfHost>();
            foreach (var (from, records) in await QueryAsync(type, scanTime, retries, retryDelayMilliseconds))
            {
                foreach (var ptr in records.Where(r => r.Type == PTR && Same(r.Name, type)))
                {
                    var srv = records.FirstOrDefault(r => r.Type == SRV && Same(r.Name, ptr.Target));
                    var a = srv == null ? null : records.FirstOrDefault(r => r.Type == A && Same(r.Name, srv.Target));
                    var ip = a?.Target ?? from.ToString();
                    if (!hosts.TryGetValue(ip, out var host))
                    {
                        var suffix = "." + type;
                        var name = ptr.Target.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                            ? ptr.Target.Substring(0, ptr.Target.Length - suffix.Length) : ptr.Target;
                        hosts[ip] = host = new ZeroconfHost { IPAddress = ip, DisplayName = name };
                    }
                    var service = new Service { Port = srv?.Port ?? 0 };
                    foreach (var text in records.Where(r => r.Type == TXT && Same(r.Name, ptr.Target)).SelectMany(r => r.Texts))
                    {
                        var eq = text.IndexOf('=');
                        service.PropertyMap[eq < 0 ? text : text.Substring(0, eq)] = eq < 0 ? "" : text.Substring(eq + 1);
                    }
                    host.ServiceMap[type + "."] = service;
                }
            }
            return hosts.Values.ToList<IZeroconfHost>();
        }

        /// <summary>
        /// Asks for the service types on offer. Each key is a type such as "_http._tcp.local." and
        /// its elements are the addresses of the hosts that named it.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime = default,
            int retries = 2, int retryDelayMilliseconds = 2000)
        {
            var found = new HashSet<(string type, string host)>();
            foreach (var (from, records) in await QueryAsync(ServicesName, scanTime, retries, retryDelayMilliseconds))
                foreach (var r in records.Where(r => r.Type == PTR && Same(r.Name, ServicesName)))
                    found.Add((r.Target.TrimEnd('.') + ".", from.ToString()));
            return found.ToLookup(f => f.type, f => f.host);
        }

        private class Record
        {
            public string Name = "";
            public int Type;
            public string Target = ""; // PTR/SRV target name, or the address of an A record
            public int Port;
            public List<string> Texts = new List<string>();
        }

        private static bool Same(string a, string b) => string.Equals(a.TrimEnd('.'), b.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

        private static List<IPEndPoint> Targets()
        {
            var hosts = Environment.GetEnvironmentVariable("IXTEVIA_MDNS_HOSTS");
            if (string.IsNullOrWhiteSpace(hosts))
                return new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353) };
            return hosts.Split(',').Select(h => h.Trim()).Where(h => h.Length > 0)
                .Select(h => new IPEndPoint(IPAddress.Parse(h), 5353)).ToList();
        }

        /// <summary>
        /// Sends a PTR query for name and collects every response packet that arrives within
        /// scanTime (two seconds when none is given), with the address it came from.
        /// </summary>
        private static async Task<List<(IPAddress from, List<Record> records)>> QueryAsync(string name, TimeSpan scanTime,
            int retries, int retryDelayMilliseconds)
        {
            if (scanTime <= TimeSpan.Zero)
                scanTime = TimeSpan.FromSeconds(2);
            if (int.TryParse(Environment.GetEnvironmentVariable("IXTEVIA_MDNS_SCAN_MS"), out var cap) && cap < scanTime.TotalMilliseconds)
                scanTime = TimeSpan.FromMilliseconds(cap);
            var query = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                query.Add((byte)bytes.Length);
                query.AddRange(bytes);
            }
            query.AddRange(new byte[] { 0, 0, PTR, 0, 1 });
            var packet = query.ToArray();
            var targets = Targets();
            var answers = new List<(IPAddress, List<Record>)>();

            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                var deadline = DateTime.UtcNow + scanTime;
                var nextSend = DateTime.UtcNow;
                int sends = 0;
                Task<UdpReceiveResult>? receive = null;
                while (DateTime.UtcNow < deadline)
                {
                    if (sends <= retries && DateTime.UtcNow >= nextSend)
                    {
                        foreach (var target in targets)
                            await udp.SendAsync(packet, packet.Length, target);
                        sends++;
                        nextSend = DateTime.UtcNow.AddMilliseconds(retryDelayMilliseconds);
                    }
                    receive ??= udp.ReceiveAsync();
                    var wake = sends <= retries && nextSend < deadline ? nextSend : deadline;
                    var wait = wake - DateTime.UtcNow;
                    if (await Task.WhenAny(receive, Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero)) != receive)
                        continue;
                    try
                    {
                        var result = await receive;
                        if ((result.Buffer[2] & 0x80) != 0)
                            answers.Add((result.RemoteEndPoint.Address, Parse(result.Buffer)));
                    }
                    catch (Exception)
                    {
                        // An unreachable address (ICMP reset) or a malformed packet: skip it.
                    }
                    receive = null;
                }
                // Closing the socket ends the pending receive; observe its fault.
                receive?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
            return answers;
        }

        private static List<Record> Parse(byte[] d)
        {
            var records = new List<Record>();
            int questions = d[4] << 8 | d[5];
            int count = (d[6] << 8 | d[7]) + (d[8] << 8 | d[9]) + (d[10] << 8 | d[11]);
            int off = 12;
            for (int i = 0; i < questions; i++)
            {
                ReadName(d, ref off);
                off += 4;
            }
            for (int i = 0; i < count; i++)
            {
                var r = new Record { Name = ReadName(d, ref off), Type = d[off] << 8 | d[off + 1] };
                int start = off + 10, p = start;
                off = start + (d[off + 8] << 8 | d[off + 9]);
                if (r.Type == A)
                    r.Target = $"{d[start]}.{d[start + 1]}.{d[start + 2]}.{d[start + 3]}";
                else if (r.Type == PTR)
                    r.Target = ReadName(d, ref p);
                else if (r.Type == SRV)
                {
                    r.Port = d[start + 4] << 8 | d[start + 5];
                    p = start + 6;
                    r.Target = ReadName(d, ref p);
                }
                else if (r.Type == TXT)
                    for (; p < off; p += 1 + d[p])
                        if (d[p] > 0)
                            r.Texts.Add(Encoding.UTF8.GetString(d, p + 1, d[p]));
                records.Add(r);
            }
            return records;
        }

        /// <summary>
        /// Reads a possibly compressed name at off and moves off past it.
        /// </summary>
        private static string ReadName(byte[] d, ref int off)
        {
            var labels = new List<string>();
            int p = off, jumps = 0;
            while (d[p] != 0)
            {
                if ((d[p] & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                        off = p + 2;
                    if (jumps > 64)
                        throw new FormatException("DNS name pointer loop");
                    p = (d[p] & 0x3F) << 8 | d[p + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(d, p + 1, d[p]));
                p += 1 + d[p];
            }
            if (jumps == 0)
                off = p + 1;
            return string.Join(".", labels);
        }
    }
}
