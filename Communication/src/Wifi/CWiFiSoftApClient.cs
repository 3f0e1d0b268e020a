/*
 * Joins a named wireless network as a client through the first interface that wclWiFi enumerates,
 * and records whether that join succeeded; WifiConnState pairs an address with such a client, and
 * WiFiSoftAP holds an SSID and key.
 */
using wclWiFi;

namespace Communication.Wifi
{
    /// <summary>
    /// Joins another PC's access point through the first wireless interface.
    /// </summary>
    class CWiFiSoftApClient
    {
        /// <summary>
        /// Set only by OpenWifiSoftApClient, and left unchanged if the client open, the interface
        /// enumeration or the interface open fails, because the assignment is then never reached.
        /// </summary>
        public bool bSoftClientCon { get; private set; }

        public void OpenWifiSoftApClient(string ssid, string pwd)
        {
            var client = new wclWiFiClient();
            wclWiFiInterfaceData[] interfaces;
            if (client.Open() == 0 && client.EnumInterfaces(out interfaces) == 0 && interfaces.Length > 0)
            {
                var wifiInterface = new wclWiFiInterface(interfaces[0].Id);
                if (wifiInterface.Open() == 0)
                {
                    // Each wcl call reports success as 0; the interface is closed straight after
                    // Connect, and the client is closed on every path.
                    bSoftClientCon = wifiInterface.Connect(ssid, pwd) == 0;
                    wifiInterface.Close();
                }
            }
            client.Close();
        }
    }

    class WifiConnState
    {
        public string WifiAddress { get; set; }
        public CWiFiSoftApClient ApClient { get; set; }
    }

    /// <summary>
    /// This PC's own access point.
    /// </summary>
    class WiFiSoftAP
    {
        public string strSSID { get; set; }
        public string strPWD { get; set; }

        public void apStop_WiFi()
        {
        }
    }

    class TempTargeServer
    {
    }
}
