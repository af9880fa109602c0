/*
 * Turns a device label into something a network call can use. MaybeSanitizeHost takes a host
 * name built as "<id>.local": when the id is already an IP address the ".local" suffix is dropped
 * and the address is returned, since "192.168.1.20.local" names no host; otherwise every character
 * a host name cannot hold (anything but letters, digits, dots and hyphens) becomes a hyphen.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace ixteVia.Services
{
    public static class LabelFormattingService
    {
        private const string LocalSuffix = ".local";

        public static string MaybeSanitizeHost(string host)
        {
            var trimmed = host.Trim();
            var bare = trimmed.EndsWith(LocalSuffix, StringComparison.OrdinalIgnoreCase)
                ? trimmed.Substring(0, trimmed.Length - LocalSuffix.Length)
                : trimmed;
            if (IPAddress.TryParse(bare, out _))
                return bare;

            return Regex.Replace(trimmed, "[^A-Za-z0-9.-]", "-");
        }
    }
}
