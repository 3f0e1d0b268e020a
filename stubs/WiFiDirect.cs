// Stand-in for the Windows Wi-Fi Direct device API: a device object that is connected until disposed.
using System;
using System.Threading.Tasks;

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectConnectionStatus { Disconnected, Connected }

    public class WiFiDirectDevice : IDisposable
    {
        private WiFiDirectDevice(string deviceId)
        {
            DeviceId = deviceId;
            ConnectionStatus = WiFiDirectConnectionStatus.Connected;
        }

        public string DeviceId { get; private set; }

        public WiFiDirectConnectionStatus ConnectionStatus { get; private set; }

        /// <summary>
        /// Any non-empty id yields a connected device at once here, with no real device lookup.
        /// </summary>
        public static Task<WiFiDirectDevice> FromIdAsync(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("deviceId is empty", "deviceId");
            return Task.FromResult(new WiFiDirectDevice(deviceId));
        }

        public void Dispose()
        {
            ConnectionStatus = WiFiDirectConnectionStatus.Disconnected;
        }
    }
}
