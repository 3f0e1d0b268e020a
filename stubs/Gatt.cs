// Stand-in for the Bluetooth library's GATT client: a line protocol over a loopback TCP connection to the peer.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace wclBluetooth
{
    public enum wclGattOperationFlag { goReadFromDevice }

    public enum wclGattProtectionLevel { plNone }

    public struct wclGattUuid
    {
        public bool IsShortUuid;
        public ushort ShortUuid;
        public Guid LongUuid;
    }

    public struct wclGattService
    {
        public wclGattUuid Uuid;
        public ushort Handle;
    }

    public struct wclGattCharacteristic
    {
        public wclGattUuid Uuid;
        public ushort Handle;
        public wclGattUuid ServiceUuid;
    }

    public class wclGattClient
    {
        private readonly object _sync = new object();
        private readonly object _requestSync = new object();
        private TcpClient _tcp;
        private StreamReader _reader;
        private StreamWriter _writer;
        private bool _busy;

        public long Address { get; set; }

        public event Action<object, int> OnConnect;
        public event Action<object, int> OnDisconnect;

        public int Connect(wclBluetoothRadio radio)
        {
            if (radio == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_INVALID_RADIO;
            lock (_sync)
            {
                if (_busy) return (int)wclBluetoothError.WCL_E_BLUETOOTH_ALREADY_CONNECTED;
                _busy = true;
            }
            // The peer is reached through a loopback TCP port taken from the low 16 bits of
            // Address, not over the air as with the library, and the radio is only checked for
            // null.
            int port = RadioAir.Port(Address);
            RadioAir.Run(() =>
            {
                var tcp = new TcpClient();
                try
                {
                    tcp.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException)
                {
                    tcp.Close();
                    lock (_sync) _busy = false;
                    OnConnect?.Invoke(this, (int)wclBluetoothError.WCL_E_BLUETOOTH_CONNECT_FAILED);
                    return;
                }
                var encoding = new UTF8Encoding(false);
                lock (_sync)
                {
                    _tcp = tcp;
                    _reader = new StreamReader(tcp.GetStream(), encoding);
                    _writer = new StreamWriter(tcp.GetStream(), encoding) { NewLine = "\n", AutoFlush = true };
                }
                OnConnect?.Invoke(this, 0);
            });
            return 0;
        }

        public int Disconnect()
        {
            lock (_sync)
            {
                if (_tcp == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_NOT_CONNECTED;
                RadioAir.Shut(_tcp);
                _tcp = null;
                _reader = null;
                _writer = null;
                _busy = false;
            }
            RadioAir.Run(() => OnDisconnect?.Invoke(this, 0));
            return 0;
        }

        /// <summary>
        /// The flag is ignored. Services come back as short UUIDs only, and Handle is just the
        /// position plus one rather than a handle read from the device.
        /// </summary>
        public int ReadServices(wclGattOperationFlag flag, out wclGattService[] services)
        {
            services = null;
            ushort[] uuids;
            int error = Query("S", out uuids);
            if (error != 0) return error;
            services = new wclGattService[uuids.Length];
            for (int i = 0; i < uuids.Length; i++)
            {
                services[i] = new wclGattService { Uuid = ShortUuid(uuids[i]), Handle = (ushort)(i + 1) };
            }
            return 0;
        }

        public int ReadCharacteristics(wclGattService service, wclGattOperationFlag flag, out wclGattCharacteristic[] chars)
        {
            chars = null;
            ushort[] uuids;
            int error = Query("C " + service.Uuid.ShortUuid.ToString("X4"), out uuids);
            if (error != 0) return error;
            chars = new wclGattCharacteristic[uuids.Length];
            for (int i = 0; i < uuids.Length; i++)
            {
                chars[i] = new wclGattCharacteristic { Uuid = ShortUuid(uuids[i]), Handle = (ushort)(i + 1), ServiceUuid = service.Uuid };
            }
            return 0;
        }

        /// <summary>
        /// The protection level is ignored. The value goes as hex text in one line, and any reply
        /// other than OK counts as a GATT failure.
        /// </summary>
        public int WriteCharacteristicValue(wclGattCharacteristic c, byte[] value, wclGattProtectionLevel level)
        {
            string hex = BitConverter.ToString(value ?? new byte[0]).Replace("-", string.Empty);
            string reply;
            int error = Request("W " + c.ServiceUuid.ShortUuid.ToString("X4") + " " + c.Uuid.ShortUuid.ToString("X4") + " " + hex, out reply);
            if (error != 0) return error;
            return reply == "OK" ? 0 : (int)wclBluetoothError.WCL_E_BLUETOOTH_GATT_FAILED;
        }

        private static wclGattUuid ShortUuid(ushort uuid)
        {
            return new wclGattUuid { IsShortUuid = true, ShortUuid = uuid };
        }

        private int Query(string line, out ushort[] uuids)
        {
            uuids = null;
            string reply;
            int error = Request(line, out reply);
            if (error != 0) return error;
            string[] parts = reply.Trim().Length == 0 ? new string[0] : reply.Split(',');
            uuids = new ushort[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!ushort.TryParse(parts[i].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uuids[i]))
                {
                    uuids = null;
                    return (int)wclBluetoothError.WCL_E_BLUETOOTH_GATT_FAILED;
                }
            }
            return 0;
        }

        private int Request(string line, out string reply)
        {
            reply = null;
            StreamReader reader;
            StreamWriter writer;
            lock (_sync)
            {
                reader = _reader;
                writer = _writer;
            }
            if (writer == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_NOT_CONNECTED;
            try
            {
                lock (_requestSync)
                {
                    writer.WriteLine(line);
                    reply = reader.ReadLine();
                }
            }
            catch (Exception)
            {
                reply = null;
            }
            return reply == null ? (int)wclBluetoothError.WCL_E_BLUETOOTH_GATT_FAILED : 0;
        }
    }
}
