/*
 * Turns space-separated key-name scripts into a Windows modifier bitmask and virtual-key code, and
 * turns such a pair back into readable text. ParseHotkey upper-cases each token and looks it up in
 * ModifierMap or KeyMap. Modifier bits are OR-ed together, and KeyMap supplies the single main
 * key. IsValidHotkey is ParseHotkey reduced to a bool, while FormatHotkey goes the other way by
 * reverse lookup in KeyMap, so both directions rest on the same two read-only tables. The modifier
 * bits are the values RegisterHotKey expects, so a parsed pair can be passed to it directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ixteVia.Services
{
    /// <summary>
    /// Parser for DuckyScript hotkey commands used for global hotkey registration
    /// </summary>
    public static class DuckyScriptParser
    {
        // Modifier flags for hotkey registration
        private static readonly Dictionary<string, uint> ModifierMap = new Dictionary<string, uint>
        {
            ["ALT"] = 0x0001,
            ["LALT"] = 0x0001,
            ["RALT"] = 0x0001,
            ["CTRL"] = 0x0002,
            ["LCTRL"] = 0x0002,
            ["RCTRL"] = 0x0002,
            ["CONTROL"] = 0x0002,
            ["SHIFT"] = 0x0004,
            ["LSHIFT"] = 0x0004,
            ["RSHIFT"] = 0x0004,
            ["WIN"] = 0x0008,
            ["LWIN"] = 0x0008,
            ["RWIN"] = 0x0008,
            ["GUI"] = 0x0008,
            ["WINDOWS"] = 0x0008,
            ["CMD"] = 0x0008,
            ["META"] = 0x0008
        };

        /// <summary>
        /// Main-key names and their Windows virtual-key codes. Several names share one code, such
        /// as LEFT, LEFTARROW and LEFT_ARROW, or PLUS and EQUALS, so parsing accepts any alias but
        /// formatting can return only one of them. No entry maps to 0, which lets ParseHotkey use 0
        /// to mean that no main key has been seen yet.
        /// </summary>
        private static readonly Dictionary<string, uint> KeyMap = new Dictionary<string, uint>
        {
            // Letters
            ["A"] = 0x41, ["B"] = 0x42, ["C"] = 0x43, ["D"] = 0x44, ["E"] = 0x45,
            ["F"] = 0x46, ["G"] = 0x47, ["H"] = 0x48, ["I"] = 0x49, ["J"] = 0x4A,
            ["K"] = 0x4B, ["L"] = 0x4C, ["M"] = 0x4D, ["N"] = 0x4E, ["O"] = 0x4F,
            ["P"] = 0x50, ["Q"] = 0x51, ["R"] = 0x52, ["S"] = 0x53, ["T"] = 0x54,
            ["U"] = 0x55, ["V"] = 0x56, ["W"] = 0x57, ["X"] = 0x58, ["Y"] = 0x59,
            ["Z"] = 0x5A,

            // Numbers
            ["0"] = 0x30, ["1"] = 0x31, ["2"] = 0x32, ["3"] = 0x33, ["4"] = 0x34,
            ["5"] = 0x35, ["6"] = 0x36, ["7"] = 0x37, ["8"] = 0x38, ["9"] = 0x39,

            // Function keys
            ["F1"] = 0x70, ["F2"] = 0x71, ["F3"] = 0x72, ["F4"] = 0x73,
            ["F5"] = 0x74, ["F6"] = 0x75, ["F7"] = 0x76, ["F8"] = 0x77,
            ["F9"] = 0x78, ["F10"] = 0x79, ["F11"] = 0x7A, ["F12"] = 0x7B,

            // Arrow keys
            ["LEFT"] = 0x25, ["LEFTARROW"] = 0x25, ["LEFT_ARROW"] = 0x25,
            ["UP"] = 0x26, ["UPARROW"] = 0x26, ["UP_ARROW"] = 0x26,
            ["RIGHT"] = 0x27, ["RIGHTARROW"] = 0x27, ["RIGHT_ARROW"] = 0x27,
            ["DOWN"] = 0x28, ["DOWNARROW"] = 0x28, ["DOWN_ARROW"] = 0x28,

            // Special keys
            ["SPACE"] = 0x20, ["SPACEBAR"] = 0x20,
            ["ENTER"] = 0x0D, ["RETURN"] = 0x0D,
            ["TAB"] = 0x09,
            ["ESCAPE"] = 0x1B, ["ESC"] = 0x1B,
            ["BACKSPACE"] = 0x08, ["BACK"] = 0x08,
            ["DELETE"] = 0x2E, ["DEL"] = 0x2E,
            ["INSERT"] = 0x2D, ["INS"] = 0x2D,
            ["HOME"] = 0x24,
            ["END"] = 0x23,
            ["PAGEUP"] = 0x21, ["PGUP"] = 0x21, ["PAGE_UP"] = 0x21,
            ["PAGEDOWN"] = 0x22, ["PGDN"] = 0x22, ["PAGE_DOWN"] = 0x22,

            // Numpad keys
            ["NUMPAD0"] = 0x60, ["NUM0"] = 0x60,
            ["NUMPAD1"] = 0x61, ["NUM1"] = 0x61,
            ["NUMPAD2"] = 0x62, ["NUM2"] = 0x62,
            ["NUMPAD3"] = 0x63, ["NUM3"] = 0x63,
            ["NUMPAD4"] = 0x64, ["NUM4"] = 0x64,
            ["NUMPAD5"] = 0x65, ["NUM5"] = 0x65,
            ["NUMPAD6"] = 0x66, ["NUM6"] = 0x66,
            ["NUMPAD7"] = 0x67, ["NUM7"] = 0x67,
            ["NUMPAD8"] = 0x68, ["NUM8"] = 0x68,
            ["NUMPAD9"] = 0x69, ["NUM9"] = 0x69,
            
            // Media keys
            ["PLAY"] = 0xB3, ["PLAY_PAUSE"] = 0xB3, ["PLAYPAUSE"] = 0xB3,
            ["STOP"] = 0xB2, ["MEDIA_STOP"] = 0xB2,
            ["NEXT"] = 0xB0, ["NEXT_TRACK"] = 0xB0, ["MEDIA_NEXT"] = 0xB0,
            ["PREVIOUS"] = 0xB1, ["PREV_TRACK"] = 0xB1, ["MEDIA_PREV"] = 0xB1,
            ["VOLUMEUP"] = 0xAF, ["VOLUME_UP"] = 0xAF, ["VOL_UP"] = 0xAF,
            ["VOLUMEDOWN"] = 0xAE, ["VOLUME_DOWN"] = 0xAE, ["VOL_DOWN"] = 0xAE,
            ["MUTE"] = 0xAD, ["VOLUME_MUTE"] = 0xAD,
            
            // Operators
            ["PLUS"] = 0xBB, ["+"] = 0xBB, ["ADD"] = 0xBB,
            ["MINUS"] = 0xBD, ["-"] = 0xBD, ["SUBTRACT"] = 0xBD,
            ["MULTIPLY"] = 0x6A, ["*"] = 0x6A,
            ["DIVIDE"] = 0x6F, ["/"] = 0x6F,
            ["COMMA"] = 0xBC, [","] = 0xBC,
            ["PERIOD"] = 0xBE, ["."] = 0xBE,
            ["SEMICOLON"] = 0xBA, [";"] = 0xBA,
            ["QUOTE"] = 0xDE, ["'"] = 0xDE,
            ["LEFTBRACKET"] = 0xDB, ["["] = 0xDB,
            ["RIGHTBRACKET"] = 0xDD, ["]"] = 0xDD,
            ["BACKSLASH"] = 0xDC, ["\\"] = 0xDC,
            ["SLASH"] = 0xBF, ["FORWARDSLASH"] = 0xBF,
            ["GRAVE"] = 0xC0, ["`"] = 0xC0, ["TILDE"] = 0xC0,
            ["EQUALS"] = 0xBB, ["="] = 0xBB
        };

        /// <summary>
        /// Parse a DuckyScript hotkey string into modifier flags and key code
        /// </summary>
        /// <param name="duckyScript">The DuckyScript hotkey string (e.g., "CTRL ALT PAGEUP")</param>
        /// <returns>Tuple containing modifier flags and key code, or null if invalid</returns>
        public static (uint modifiers, uint keyCode)? ParseHotkey(string duckyScript)
        {
            // Null, empty or whitespace-only input is rejected before any splitting.
            if (string.IsNullOrWhiteSpace(duckyScript))
                return null;

            // Splitting is on the space character only, so names must be space-separated: "CTRL+A"
            // stays one token, matches neither table and yields null, and a tab between names does
            // the same. Upper-casing makes lookups case-insensitive, so "ctrl alt m" parses like
            // "CTRL ALT M".
            var parts = duckyScript.Trim().ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            
            if (parts.Length == 0)
                return null;

            // Both accumulators start at 0, and keyCode 0 doubles as the marker that no main key
            // has been found.
            uint modifiers = 0;
            uint keyCode = 0;

            // Process each part
            foreach (var part in parts)
            {
                // Check if it's a modifier
                if (ModifierMap.TryGetValue(part, out uint modifier))
                {
                    // OR-ing makes repeats harmless and drops which side was named: "LCTRL RCTRL"
                    // gives 0x0002, the same as "CTRL".
                    modifiers |= modifier;
                }
                else if (KeyMap.TryGetValue(part, out uint key))
                {
                    // It's the main key
                    if (keyCode != 0)
                    {
                        // Multiple non-modifier keys not supported
                        return null;
                    }
                    // Modifiers and the main key may come in any order, so "M CTRL ALT" gives the
                    // same result as "CTRL ALT M".
                    keyCode = key;
                }
                else
                {
                    // Unknown key
                    return null;
                }
            }

            // Must have a non-modifier key
            if (keyCode == 0)
                return null;

            // Trace: "CTRL ALT PAGEUP" gives modifiers 0x0002 | 0x0001 = 0x0003 and keyCode 0x21,
            // returned as (3, 0x21). A modifiers-only string such as "CTRL ALT" has already
            // returned null above.
            return (modifiers, keyCode);
        }

        /// <summary>
        /// Convert modifier flags and key code to a readable hotkey string
        /// </summary>
        /// <param name="modifiers">Modifier flags</param>
        /// <param name="keyCode">Key code</param>
        /// <returns>Readable hotkey string (e.g., "Ctrl+Alt+Pageup")</returns>
        public static string FormatHotkey(uint modifiers, uint keyCode)
        {
            // Modifier names are added in a fixed order (Win, Ctrl, Alt, Shift) whatever order the
            // script used, so "ALT CTRL M" formats as "Ctrl+Alt+M". Bits other than these four,
            // such as 0x4000, are ignored.
            var parts = new List<string>();

            // Add modifiers
            if ((modifiers & 0x0008) != 0) parts.Add("Win");
            if ((modifiers & 0x0002) != 0) parts.Add("Ctrl");
            if ((modifiers & 0x0001) != 0) parts.Add("Alt");
            if ((modifiers & 0x0004) != 0) parts.Add("Shift");

            // Find the key name
            var keyName = KeyMap.FirstOrDefault(x => x.Value == keyCode).Key;
            // The reverse lookup takes the first table entry whose code matches. When aliases
            // share a code, the name shown is whichever of them the dictionary enumerates first. A
            // code with no entry leaves keyName null.
            if (!string.IsNullOrEmpty(keyName))
            {
                // Convert to more readable format
                keyName = keyName switch
                {
                    "LEFTARROW" => "Left",
                    "RIGHTARROW" => "Right",
                    "UPARROW" => "Up",
                    "DOWNARROW" => "Down",
                    "SPACEBAR" => "Space",
                    _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(keyName.ToLower())
                };
                // Names without a switch case are title-cased from lower case, so "PAGEUP" becomes
                // "Pageup" and "F1" stays "F1".
                parts.Add(keyName);
            }
            else
            {
                // Codes with no table entry fall back to two-digit hex, so 0xFF formats as "VK_FF"
                // and 0x07 as "VK_07".
                parts.Add($"VK_{keyCode:X2}");
            }

            // With modifiers 0x0003 and keyCode 0x4D the result is "Ctrl+Alt+M"; with no modifiers
            // it is just the key name.
            return string.Join("+", parts);
        }

        /// <summary>
        /// Check if a DuckyScript string is valid
        /// </summary>
        /// <param name="duckyScript">The DuckyScript hotkey string</param>
        /// <returns>True if valid, false otherwise</returns>
        public static bool IsValidHotkey(string duckyScript)
        {
            // Parses fully and discards the result, so validity means exactly what ParseHotkey
            // accepts.
            return ParseHotkey(duckyScript) != null;
        }

        /// <summary>
        /// Get a list of example hotkey strings for documentation
        /// </summary>
        /// <returns>Array of example strings</returns>
        public static string[] GetExamples()
        {
            // A new array is built on every call, so callers may change the copy they get. Every
            // entry parses successfully, and "LWIN LALT UP" yields the same pair as "WIN ALT UP".
            return new[]
            {
                "CTRL ALT PAGEUP",
                "CTRL ALT PAGEDOWN",
                "CTRL ALT M",
                "CTRL ALT P",
                "CTRL ALT LEFT",
                "CTRL ALT RIGHT",
                "CTRL SHIFT E",
                "CTRL ALT DELETE",
                "LWIN LALT UP",
                "RCTRL RSHIFT F1"
            };
        }
    }
}
