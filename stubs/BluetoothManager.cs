// Stand-in for the Bluetooth library's manager and radio: one simulated radio per process, set up from the environment.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace wclBluetooth
{
    public enum wclBluetoothError
    {
        WCL_E_SUCCESS = 0,
        WCL_E_BLUETOOTH_MANAGER_OPENED = 0x50001,
        WCL_E_BLUETOOTH_MANAGER_NOT_OPENED = 0x50002,
        WCL_E_BLUETOOTH_INVALID_RADIO = 0x50003,
        WCL_E_BLUETOOTH_ALREADY_CONNECTED = 0x50004,
        WCL_E_BLUETOOTH_NOT_CONNECTED = 0x50005,
        WCL_E_BLUETOOTH_WRITE_FAILED = 0x50006,
        WCL_E_BLUETOOTH_ALREADY_LISTENING = 0x50007,
        WCL_E_BLUETOOTH_LISTEN_FAILED = 0x50008,
        WCL_E_BLUETOOTH_LINK_LOST = 0x50009,
        WCL_E_BLUETOOTH_REMOTE_NAME_UNKNOWN = 0x5000A,
        WCL_E_BLUETOOTH_LE_ALREADY_STARTED = 0x5000B,
        WCL_E_BLUETOOTH_LE_NOT_STARTED = 0x5000C,
        WCL_E_BLUETOOTH_GATT_FAILED = 0x5000D,
        WCL_E_BLUETOOTH_CONNECT_FAILED = 0x50020
    }

    public enum wclBluetoothDiscoverKind { dkClassic }

    public static class wclUUIDs
    {
        public static readonly Guid SerialPortServiceClass_UUID = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    // Process-wide radio state and the byte helpers shared by the Bluetooth stand-ins.
    internal static class RadioAir
    {
        internal static readonly long Address = long.Parse(Env("STUB_BT_ADDRESS", "00000000C350"), NumberStyles.HexNumber);
        internal static readonly string Name = Env("STUB_BT_NAME", Environment.MachineName);
        internal static readonly int AirPort = int.Parse(Env("STUB_BT_AIR_PORT", "47000"), CultureInfo.InvariantCulture);
        internal static readonly ConcurrentDictionary<long, string> RemoteNames = new ConcurrentDictionary<long, string>();
        internal static readonly object Sync = new object();
        internal static bool Available = true;

        private static string Env(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        internal static int Port(long address)
        {
            return (int)(address & 0xFFFF);
        }

        internal static Thread Run(ThreadStart work)
        {
            var thread = new Thread(work) { IsBackground = true };
            thread.Start();
            return thread;
        }

        internal static void PutInt64(byte[] buffer, int offset, long value)
        {
            for (int i = 0; i < 8; i++) buffer[offset + i] = (byte)(value >> (8 * i));
        }

        internal static long GetInt64(byte[] buffer, int offset)
        {
            long value = 0;
            for (int i = 0; i < 8; i++) value |= (long)buffer[offset + i] << (8 * i);
            return value;
        }

        internal static bool ReadExact(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = stream.Read(buffer, done, buffer.Length - done);
                if (n <= 0) return false;
                done += n;
            }
            return true;
        }

        // Reads until EOF or error; returns the disconnect reason (0 for EOF or a local close).
        internal static int ReadLoop(Stream stream, Action<byte[]> onData, Func<bool> closedLocally)
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    return closedLocally() ? 0 : (int)wclBluetoothError.WCL_E_BLUETOOTH_LINK_LOST;
                }
                if (n <= 0) return 0;
                byte[] chunk = new byte[n];
                Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                onData(chunk);
            }
        }

        // Writes raw bytes to a connected link (null: not connected).
        internal static int Write(TcpClient tcp, object writeSync, byte[] data)
        {
            if (tcp == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_NOT_CONNECTED;
            try
            {
                lock (writeSync) tcp.GetStream().Write(data, 0, data.Length);
                return 0;
            }
            catch (Exception)
            {
                return (int)wclBluetoothError.WCL_E_BLUETOOTH_WRITE_FAILED;
            }
        }

        internal static void Shut(TcpClient tcp)
        {
            try
            {
                tcp.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            tcp.Close();
        }
    }

    public class wclBluetoothManager
    {
        private readonly wclBluetoothRadio _radio;
        private readonly object _sync = new object();
        private volatile bool _active;

        public event EventHandler AfterOpen;
        public event EventHandler BeforeClose;
        public event Action<object, wclBluetoothRadio> OnStatusChanged;

        public wclBluetoothManager()
        {
            _radio = new wclBluetoothRadio(this);
        }

        public bool Active { get { return _active; } }

        /// <summary>
        /// This stub always reports one radio, whatever adapters the machine has; the library
        /// counts the radios it finds.
        /// </summary>
        public int Count { get { return 1; } }

        public wclBluetoothRadio this[int index]
        {
            get
            {
                if (index != 0) throw new ArgumentOutOfRangeException("index");
                return _radio;
            }
        }

        public int Open()
        {
            lock (_sync)
            {
                if (_active) return (int)wclBluetoothError.WCL_E_BLUETOOTH_MANAGER_OPENED;
                _active = true;
            }
            AfterOpen?.Invoke(this, EventArgs.Empty);
            return 0;
        }

        public int Close()
        {
            if (!_active) return (int)wclBluetoothError.WCL_E_BLUETOOTH_MANAGER_NOT_OPENED;
            BeforeClose?.Invoke(this, EventArgs.Empty);
            _active = false;
            return 0;
        }

        internal void RaiseStatusChanged(wclBluetoothRadio radio)
        {
            OnStatusChanged?.Invoke(this, radio);
        }
    }

    public class wclBluetoothRadio
    {
        private readonly wclBluetoothManager _manager;

        internal wclBluetoothRadio(wclBluetoothManager manager)
        {
            _manager = manager;
        }

        public bool Available { get { lock (RadioAir.Sync) return RadioAir.Available; } }

        public long Address { get { return RadioAir.Address; } }

        public string Name { get { return RadioAir.Name; } }

        /// <summary>
        /// Turning on or off here only flips the shared Available flag and raises OnStatusChanged
        /// on a change; no adapter changes state.
        /// </summary>
        public int TurnOn()
        {
            return SetAvailable(true);
        }

        public int TurnOff()
        {
            return SetAvailable(false);
        }

        /// <summary>
        /// This only checks that the manager is open and reports success. The seconds and kind are
        /// ignored, and no search runs or reports a device, whereas the library searches and
        /// reports what it finds through its discovery events.
        /// </summary>
        public int Discover(int seconds, wclBluetoothDiscoverKind kind)
        {
            return _manager.Active ? 0 : (int)wclBluetoothError.WCL_E_BLUETOOTH_MANAGER_NOT_OPENED;
        }

        public int GetRemoteName(long address, out string name)
        {
            // Names come only from the process-wide RemoteNames table, not from asking the remote
            // device as the library does.
            if (RadioAir.RemoteNames.TryGetValue(address, out name)) return 0;
            name = string.Empty;
            return (int)wclBluetoothError.WCL_E_BLUETOOTH_REMOTE_NAME_UNKNOWN;
        }

        public int RemoteUnpair(long address)
        {
            // This stub does nothing and reports success; the library removes the pairing with
            // that device.
            return 0;
        }

        private int SetAvailable(bool available)
        {
            bool changed;
            lock (RadioAir.Sync)
            {
                changed = RadioAir.Available != available;
                RadioAir.Available = available;
            }
            if (changed) _manager.RaiseStatusChanged(this);
            return 0;
        }
    }
}
