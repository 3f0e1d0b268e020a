// Stand-in for the Wi-Fi library's client and interface: one simulated wireless interface in process memory.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace wclWiFi
{
    // The simulated interface, shared by the Wi-Fi library stand-in and the native WLAN wrapper stand-in.
    internal static class SimulatedWiFi
    {
        internal const int ErrNotOpened = 0x51001;
        internal const int ErrUnknownInterface = 0x51003;
        internal const int ErrRadioOff = 0x51004;
        internal const int ErrInvalidSsid = 0x51005;

        internal static readonly object Sync = new object();
        internal static readonly Guid InterfaceId = new Guid("5f1c2a7e-3b64-4d0e-9a8f-7c21d4e6b903");
        internal static readonly int ChannelSetting = ReadChannel();
        internal static bool RadioOn = true;
        internal static string Ssid;
        internal static string Bssid;
        internal static int Channel;

        static SimulatedWiFi()
        {
            string ssid = Environment.GetEnvironmentVariable("STUB_WIFI_SSID");
            if (!string.IsNullOrEmpty(ssid)) Join(ssid);
        }

        internal static void Join(string ssid)
        {
            lock (Sync)
            {
                Ssid = ssid;
                Bssid = DeriveBssid(ssid);
                Channel = ChannelSetting;
            }
        }

        internal static void Leave()
        {
            lock (Sync)
            {
                Ssid = null;
                Bssid = null;
                Channel = 0;
            }
        }

        private static int ReadChannel()
        {
            string value = Environment.GetEnvironmentVariable("STUB_WIFI_CHANNEL");
            return string.IsNullOrEmpty(value) ? 36 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The BSSID is made up from a hash of the SSID in this stub, whereas a real BSSID is the
        /// access point's hardware address.
        /// </summary>
        private static string DeriveBssid(string ssid)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ssid));
                var bssid = new StringBuilder("02");
                for (int i = 0; i < 5; i++) bssid.Append(':').Append(hash[i].ToString("x2"));
                return bssid.ToString();
            }
        }
    }

    public enum wclWiFiInterfaceState { isDisconnected, isConnected }

    public enum wclWiFiRadioState { rsOff, rsOn }

    public class wclWiFiInterfaceData
    {
        internal wclWiFiInterfaceData(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }

    public class wclWiFiPhyRadioState
    {
        internal wclWiFiPhyRadioState(wclWiFiRadioState softwareState)
        {
            SoftwareState = softwareState;
        }

        public wclWiFiRadioState SoftwareState { get; private set; }
    }

    public class wclWiFiDirectDevice
    {
    }

    public class wclWiFiClient
    {
        private volatile bool _opened;

        public int Open()
        {
            _opened = true;
            return 0;
        }

        public int Close()
        {
            _opened = false;
            return 0;
        }

        public int EnumInterfaces(out wclWiFiInterfaceData[] interfaces)
        {
            interfaces = null;
            if (!_opened) return SimulatedWiFi.ErrNotOpened;
            interfaces = new[] { new wclWiFiInterfaceData(SimulatedWiFi.InterfaceId) };
            return 0;
        }
    }

    public class wclWiFiInterface
    {
        private readonly Guid _id;

        public wclWiFiInterface(Guid id)
        {
            _id = id;
        }

        public int Open()
        {
            return _id == SimulatedWiFi.InterfaceId ? 0 : SimulatedWiFi.ErrUnknownInterface;
        }

        public int Close()
        {
            return 0;
        }

        public int GetState(out wclWiFiInterfaceState state)
        {
            state = wclWiFiInterfaceState.isDisconnected;
            lock (SimulatedWiFi.Sync)
            {
                if (SimulatedWiFi.Ssid != null) state = wclWiFiInterfaceState.isConnected;
            }
            return 0;
        }

        public int GetRadioState(out wclWiFiPhyRadioState[] states)
        {
            states = null;
            lock (SimulatedWiFi.Sync)
            {
                states = new[] { new wclWiFiPhyRadioState(SimulatedWiFi.RadioOn ? wclWiFiRadioState.rsOn : wclWiFiRadioState.rsOff) };
            }
            return 0;
        }

        public int TurnOn()
        {
            lock (SimulatedWiFi.Sync) SimulatedWiFi.RadioOn = true;
            return 0;
        }

        public int TurnOff()
        {
            lock (SimulatedWiFi.Sync)
            {
                SimulatedWiFi.RadioOn = false;
                SimulatedWiFi.Leave();
            }
            return 0;
        }

        /// <summary>
        /// The key is ignored in this stub, so any key joins the network at once; a real network
        /// checks the key during association.
        /// </summary>
        public int Connect(string ssid, string key)
        {
            if (string.IsNullOrEmpty(ssid)) return SimulatedWiFi.ErrInvalidSsid;
            lock (SimulatedWiFi.Sync)
            {
                if (!SimulatedWiFi.RadioOn) return SimulatedWiFi.ErrRadioOff;
                SimulatedWiFi.Join(ssid);
            }
            return 0;
        }
    }
}
