/*
 * Names of the source icons embedded from Resources/lib. SourceTypeMap is keyed by the normalized
 * source type (lowercase, no underscores or spaces, as SourceIconHelper builds it) and gives the
 * file for each theme; a key may also match as a substring, so "spotify" covers "spotifyconnect".
 * DisplayNameMap turns the names offered in the icon picker into the same file names.
 */
using System;
using System.Collections.Generic;

namespace ixteVia.Services
{
    public static class IconResources
    {
        /// <summary>
        /// The placeholder art is the same for both themes, so each entry names one file twice.
        /// </summary>
        public static readonly Dictionary<string, (string LightIcon, string DarkIcon)> SourceTypeMap = new()
        {
            ["airplay"] = ("airplay.ico", "airplay.ico"),
            ["bluetooth"] = ("bluetooth.ico", "bluetooth.ico"),
            ["spotify"] = ("spotify.ico", "spotify.ico"),
            ["upnp"] = ("upnp.ico", "upnp.ico"),
            ["raat"] = ("roon.ico", "roon.ico"),
            ["optical"] = ("optical.ico", "optical.ico"),
            ["digital"] = ("digital.ico", "digital.ico"),
            ["line"] = ("line.ico", "line.ico"),
            ["phono"] = ("phono.ico", "phono.ico")
        };

        public static readonly Dictionary<string, string> DisplayNameMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["AirPlay"] = "airplay.ico",
            ["Bluetooth"] = "bluetooth.ico",
            ["Spotify Connect"] = "spotify.ico",
            ["UPnP"] = "upnp.ico",
            ["Roon Ready"] = "roon.ico",
            ["Optical"] = "optical.ico",
            ["Digital"] = "digital.ico",
            ["Line In"] = "line.ico",
            ["Phono"] = "phono.ico"
        };
    }
}
