// Stand-in for the native WLAN API wrapper: reads the simulated wireless interface of WiFi.cs.
using System.Collections.Generic;
using wclWiFi;

namespace Communication.Wifi
{
    public static class NativeWifi
    {
        public class NetworkAttributes
        {
            public string dot11Ssid;
            public string dot11Bssid;
        }

        public static IEnumerable<NetworkAttributes> GetConnectedNetworkSsids()
        {
            var networks = new List<NetworkAttributes>();
            lock (SimulatedWiFi.Sync)
            {
                if (SimulatedWiFi.Ssid != null)
                {
                    networks.Add(new NetworkAttributes { dot11Ssid = SimulatedWiFi.Ssid, dot11Bssid = SimulatedWiFi.Bssid });
                }
            }
            return networks;
        }

        public static IEnumerable<int> GetConnectedNetworkFreq()
        {
            var channels = new List<int>();
            lock (SimulatedWiFi.Sync)
            {
                if (SimulatedWiFi.Ssid != null) channels.Add(SimulatedWiFi.Channel);
            }
            return channels;
        }
    }
}
