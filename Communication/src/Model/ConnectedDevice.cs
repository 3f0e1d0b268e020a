/*
 * Pairs a Wi-Fi Direct device with a display name. ToString returns the name, and disposing the
 * wrapper disposes the device it holds, so the wrapper owns that device.
 */
using System;
using Windows.Devices.WiFiDirect;

namespace Communication.Model
{
    public class ConnectedDevice : IDisposable
    {
        public WiFiDirectDevice WfdDevice { get; }

        public string DisplayName { get; }

        public ConnectedDevice(string displayName, WiFiDirectDevice wfdDevice)
        {
            DisplayName = displayName;
            WfdDevice = wfdDevice;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public void Dispose()
        {
            WfdDevice.Dispose();
        }
    }
}
