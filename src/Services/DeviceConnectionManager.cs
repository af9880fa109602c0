/*
 * Decides the startup auto-connect for DeviceListManager: the first visible device that is a
 * favourite is connected through the owner's callback, once per manager, so later rebuilds of
 * the list do not connect again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ixteVia.Services
{
    /// <summary>
    /// Auto-connects to the favourite device once the device list has been populated
    /// </summary>
    public class DeviceConnectionManager
    {
        private readonly Func<string, Task> _connectToDevice;
        private readonly Action<string> _setStatus;
        private bool _hasAutoConnected;

        public DeviceConnectionManager(Func<string, Task> connectToDevice, Action<string> setStatus)
        {
            _connectToDevice = connectToDevice ?? throw new ArgumentNullException(nameof(connectToDevice));
            _setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
        }

        public async Task CheckAutoConnectAsync(List<KeyValuePair<string, string>> visibleDevices, List<string> favoriteDevices)
        {
            if (_hasAutoConnected || favoriteDevices.Count == 0) return;

            // Visible-list order decides: visible [A, B, C] with favourites [C, B] chooses B.
            var favorite = visibleDevices.FirstOrDefault(d => favoriteDevices.Contains(d.Key));
            if (string.IsNullOrEmpty(favorite.Key)) return;

            _hasAutoConnected = true;
            _setStatus($"Auto-connecting to favorite: {favorite.Value}...");
            LoggingService.Info("AUTO_CONNECT", $"Auto-connecting to favorite device: {favorite.Value}");
            await _connectToDevice(favorite.Key);
        }
    }
}
