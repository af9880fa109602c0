/*
 * Registers the configured media-control key combinations as system-wide hotkeys on one window and
 * turns their presses into events. RegisterHotkeys reads script strings from the shared
 * ConfigManager.Config and parses each with DuckyScriptParser. It then calls RegisterHotKey with a
 * fresh id, storing the id's action for dispatch and the function's id for display. The owning
 * window must pass its messages to ProcessHotkeyMessage, which looks up the id carried by
 * WM_HOTKEY and raises the matching event. _isRegistered ties the calls together: RegisterHotkeys
 * acts once, until UnregisterHotkeys, RefreshHotkeys or Dispose clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ixteVia.Services
{
    public class GlobalHotkeyManager : IDisposable
    {
        /// <summary>
        /// Windows API imports for global hotkey registration
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
        
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        
        // Modifier keys
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        /// <summary>
        /// The first four values equal the flags DuckyScriptParser produces, so its output goes to
        /// RegisterHotKey unchanged. MOD_NOREPEAT is OR-ed on at registration and masked off again
        /// before formatting.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        /// <summary>
        /// Events for each mapped action
        /// </summary>
        public event Action<string>? VolumeUpPressed;
        /// <summary>
        /// The volume events carry the source label "Global hotkey"; the other events take no
        /// argument.
        /// </summary>
        public event Action<string>? VolumeDownPressed;
        public event Action? PlayPausePressed;
        public event Action? NextTrackPressed;
        public event Action? PrevTrackPressed;
        public event Action? MutePressed;

        /// <summary>
        /// Registered hotkey IDs mapped to their actions
        /// </summary>
        private readonly Dictionary<int, Action> _hotkeyActions = new Dictionary<int, Action>();
        /// <summary>
        /// Both maps gain an entry only when RegisterHotKey succeeds, so a skipped or failed
        /// function appears in neither. UnregisterHotkeys clears both together.
        /// </summary>
        private readonly Dictionary<string, int> _functionToId = new Dictionary<string, int>();
        
        private readonly IntPtr _windowHandle;
        /// <summary>
        /// Ids start at 1 and are taken after a script parses but before RegisterHotKey, so a
        /// failed attempt still uses one up. The counter is never reset, so if all six scripts
        /// parse both times, a refresh moves them from ids 1–6 to 7–12.
        /// </summary>
        private int _currentId = 1;
        private bool _isRegistered = false;

        public GlobalHotkeyManager(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
        }

        /// <summary>
        /// Register all global hotkeys based on current configuration
        /// </summary>
        public void RegisterHotkeys()
        {
            // A repeat call while registered is a logged no-op; UnregisterHotkeys or
            // RefreshHotkeys must run first for a changed configuration to take effect.
            if (_isRegistered)
            {
                LoggingService.Info("HOTKEYS", "RegisterHotkeys called but hotkeys are already registered, skipping", null);
                return;
            }

            var config = ConfigManager.Config;
            
            // Debug logging
            LoggingService.Info("HOTKEYS", $"=== REGISTERING GLOBAL HOTKEYS ===", null);
            LoggingService.Info("HOTKEYS", $"EnableGlobalHotkeys = {config.EnableGlobalHotkeys}", null);
            LoggingService.Info("HOTKEYS", $"RegisterGlobalHotkeys = {config.RegisterGlobalHotkeys}", null);
            LoggingService.Info("HOTKEYS", $"Window Handle = {_windowHandle}", null);
            
            // Check if global hotkeys are enabled
            if (!config.EnableGlobalHotkeys || !config.RegisterGlobalHotkeys)
            {
                // Both switches must be on; otherwise nothing is registered and _isRegistered
                // stays false.
                LoggingService.Info("HOTKEYS", $"Global hotkeys are disabled in configuration (EnableGlobalHotkeys: {config.EnableGlobalHotkeys}, RegisterGlobalHotkeys: {config.RegisterGlobalHotkeys})", null);
                return;
            }

            try
            {
                // Ensure defaults are loaded when global hotkeys are enabled
                if (config.CustomHotkeyMappings == null)
                {
                    // Defaults are written back into the shared config object, so later readers,
                    // including GetRegisteredHotkeys, see them too.
                    config.CustomHotkeyMappings = Models.AppConfig.GetDefaultHotkeyMappings();
                }

                // Register each mapped hotkey
                RegisterHotkeyMapping("VolumeUp", () => VolumeUpPressed?.Invoke("Global hotkey"));
                RegisterHotkeyMapping("VolumeDown", () => VolumeDownPressed?.Invoke("Global hotkey"));
                RegisterHotkeyMapping("Mute", () => MutePressed?.Invoke());
                RegisterHotkeyMapping("PlayPause", () => PlayPausePressed?.Invoke());
                RegisterHotkeyMapping("NextTrack", () => NextTrackPressed?.Invoke());
                RegisterHotkeyMapping("PreviousTrack", () => PrevTrackPressed?.Invoke());

                // Set even when every individual RegisterHotKey failed, since those failures are
                // only logged; UnregisterHotkeys then walks only the ids that succeeded.
                _isRegistered = true;
                LoggingService.Info("HOTKEYS", "Global hotkeys registered successfully", null);
            }
            catch (Exception ex)
            {
                // An exception here leaves _isRegistered false.
                LoggingService.Error("HOTKEYS", "Failed to register global hotkeys", ex, null);
            }
        }

        /// <summary>
        /// Register a specific hotkey mapping from the configuration
        /// </summary>
        private void RegisterHotkeyMapping(string function, Action action)
        {
            // The mapping dictionary is read from the shared config on each call; RegisterHotkeys
            // has already replaced a null dictionary with defaults.
            var config = ConfigManager.Config;
            
            // Get the custom mapping for this function
            if (!config.CustomHotkeyMappings.TryGetValue(function, out string? duckyScript) || 
                string.IsNullOrWhiteSpace(duckyScript))
            {
                LoggingService.Debug("HOTKEYS", $"No hotkey mapping found for {function}", null);
                return;
            }

            // Parse the DuckyScript hotkey
            var hotkey = DuckyScriptParser.ParseHotkey(duckyScript);
            // A script that ParseHotkey rejects, such as "CTRL+M" without spaces, is logged as a
            // warning, skipped, and consumes no id.
            if (hotkey == null)
            {
                LoggingService.Warning("HOTKEYS", $"Invalid hotkey syntax for {function}: {duckyScript}", null, null);
                return;
            }

            var (modifiers, keyCode) = hotkey.Value;
            var id = _currentId++;
            
            // Add MOD_NOREPEAT to prevent repeated events when holding keys
            modifiers |= MOD_NOREPEAT;

            // Debug logging before registration
            LoggingService.Debug("HOTKEYS", $"Attempting to register hotkey for {function}: Handle={_windowHandle}, ID={id}, Mod=0x{modifiers:X}, Key=0x{keyCode:X}", null);
            
            // Register the hotkey
            if (RegisterHotKey(_windowHandle, id, modifiers, keyCode))
            {
                _hotkeyActions[id] = action;
                _functionToId[function] = id;
                // MOD_NOREPEAT is masked off so the log shows only the user's combination, such as
                // "Ctrl+Alt+M".
                var formattedHotkey = DuckyScriptParser.FormatHotkey(modifiers & ~MOD_NOREPEAT, keyCode);
                LoggingService.Info("HOTKEYS", $"✓ Successfully registered {formattedHotkey} for {function} (ID: {id}, Mod: 0x{modifiers:X}, Key: 0x{keyCode:X}, Handle: {_windowHandle})", null);
            }
            else
            {
                var formattedHotkey = DuckyScriptParser.FormatHotkey(modifiers & ~MOD_NOREPEAT, keyCode);
                // Read straight after the call, because SetLastError keeps only the error of the
                // most recent P/Invoke.
                var errorCode = Marshal.GetLastWin32Error();
                LoggingService.Error("HOTKEYS", $"✗ Failed to register {formattedHotkey} for {function} - Win32 Error Code: {errorCode} (0x{errorCode:X}), Handle: {_windowHandle}, ID: {id}", null, null);
                
                // Log more details about common error codes
                var errorMessage = errorCode switch
                {
                    87 => "Invalid parameter",
                    1409 => "Hotkey already registered by another application",
                    6 => "Invalid handle",
                    _ => "Unknown error"
                };
                LoggingService.Error("HOTKEYS", $"  Error details: {errorMessage}", null, null);
            }
        }

        /// <summary>
        /// Unregister all registered hotkeys
        /// </summary>
        public void UnregisterHotkeys()
        {
            if (!_isRegistered)
                return;

            // Ids come from _hotkeyActions, which holds only successful registrations; _currentId
            // is left unchanged.
            foreach (var id in _hotkeyActions.Keys)
            {
                UnregisterHotKey(_windowHandle, id);
            }

            _hotkeyActions.Clear();
            _functionToId.Clear();
            // Clearing the flag lets the next RegisterHotkeys run again.
            _isRegistered = false;

            LoggingService.Info("HOTKEYS", "Global hotkeys unregistered", null);
        }

        /// <summary>
        /// Refresh hotkeys by unregistering and re-registering all mappings
        /// </summary>
        public void RefreshHotkeys()
        {
            LoggingService.Info("HOTKEYS", "Refreshing global hotkey registrations", null);
            // Unregistering must come first; otherwise the _isRegistered guard would make
            // RegisterHotkeys skip and keep the old combinations.
            UnregisterHotkeys();
            RegisterHotkeys();
        }

        /// <summary>
        /// Process Windows messages to handle hotkey events
        /// </summary>
        public bool ProcessHotkeyMessage(Message m)
        {
            const int WM_HOTKEY = 0x0312;

            if (m.Msg == WM_HOTKEY)
            {
                // WParam carries the id that was given to RegisterHotKey, which is the key into
                // _hotkeyActions.
                var id = m.WParam.ToInt32();
                LoggingService.Debug("HOTKEYS", $"WM_HOTKEY received: ID={id}, WParam=0x{m.WParam:X}, LParam=0x{m.LParam:X}", null);
                
                if (_hotkeyActions.TryGetValue(id, out var action))
                {
                    LoggingService.Info("HOTKEYS", $"Executing hotkey action for ID {id}", null);
                    // The action, and so any event handler, runs synchronously on the
                    // message-processing thread, and an exception from a handler propagates to the
                    // caller.
                    action.Invoke();
                    return true;
                }
                else
                {
                    LoggingService.Warning("HOTKEYS", $"No action found for hotkey ID {id}", null, null);
                }
            }

            // Returns false for any other message or an unknown id, so the caller can pass the
            // message on to default handling.
            return false;
        }

        /// <summary>
        /// Get current hotkey mappings for display
        /// </summary>
        public Dictionary<string, string> GetRegisteredHotkeys()
        {
            // Only functions that registered successfully are listed, but their text is re-parsed
            // from the current config. If the config changed without a refresh, it shows the new
            // mapping, not the registered one. The parsed modifiers never include MOD_NOREPEAT.
            var result = new Dictionary<string, string>();
            var config = ConfigManager.Config;
            
            foreach (var kvp in _functionToId)
            {
                if (config.CustomHotkeyMappings.TryGetValue(kvp.Key, out string? script))
                {
                    var hotkey = DuckyScriptParser.ParseHotkey(script);
                    if (hotkey != null)
                    {
                        var formatted = DuckyScriptParser.FormatHotkey(hotkey.Value.modifiers, hotkey.Value.keyCode);
                        result[kvp.Key] = formatted;
                    }
                }
            }
            
            return result;
        }

        public void Dispose()
        {
            // Unregistering does nothing when nothing is registered, so Dispose may be called more
            // than once.
            UnregisterHotkeys();
        }
    }
}
