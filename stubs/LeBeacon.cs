// Stand-in for the Bluetooth library's LE advertiser and beacon watcher: advertisements are UDP broadcasts on loopback.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace wclBluetooth
{
    public delegate void ManufacturerRawFrameHandler(object Sender, long Address, long Timestamp, sbyte Rssi, ushort CompanyId, byte[] Data);

    public class wclBluetoothLeAdvertiser
    {
        /// <summary>
        /// Every frame carries this fixed RSSI in this stub, whereas a real receiver measures
        /// signal strength for each packet it hears.
        /// </summary>
        private const sbyte Rssi = -50;
        private readonly object _sync = new object();
        private ManualResetEvent _stop;
        private Thread _thread;

        public int Start(wclBluetoothRadio radio, ushort companyId, List<byte[]> frames)
        {
            if (radio == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_INVALID_RADIO;
            lock (_sync)
            {
                if (_stop != null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_LE_ALREADY_STARTED;
                var datagrams = new List<byte[]>();
                foreach (byte[] frame in frames)
                {
                    byte[] datagram = new byte[11 + frame.Length];
                    RadioAir.PutInt64(datagram, 0, radio.Address);
                    datagram[8] = (byte)companyId;
                    datagram[9] = (byte)(companyId >> 8);
                    datagram[10] = unchecked((byte)Rssi);
                    Buffer.BlockCopy(frame, 0, datagram, 11, frame.Length);
                    datagrams.Add(datagram);
                }
                ManualResetEvent stop = new ManualResetEvent(false);
                _stop = stop;
                _thread = RadioAir.Run(() => Advertise(datagrams, stop));
            }
            return 0;
        }

        public int Stop()
        {
            ManualResetEvent stop;
            Thread thread;
            lock (_sync)
            {
                if (_stop == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_LE_NOT_STARTED;
                stop = _stop;
                thread = _thread;
                _stop = null;
                _thread = null;
            }
            stop.Set();
            thread.Join();
            stop.Close();
            return 0;
        }

        private static void Advertise(List<byte[]> datagrams, ManualResetEvent stop)
        {
            var air = new IPEndPoint(IPAddress.Parse("127.255.255.255"), RadioAir.AirPort);
            using (var udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                do
                {
                    foreach (byte[] datagram in datagrams)
                    {
                        try
                        {
                            udp.Send(datagram, datagram.Length, air);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
                while (!stop.WaitOne(1000));
            }
        }
    }

    public class wclBluetoothLeBeaconWatcher
    {
        private readonly object _sync = new object();
        private Socket _socket;
        private Thread _thread;
        private volatile bool _monitoring;

        public bool Monitoring { get { return _monitoring; } }

        public event EventHandler OnStarted;
        public event EventHandler OnStopped;
        public event ManufacturerRawFrameHandler OnManufacturerRawFrame;

        public int Start(wclBluetoothRadio radio)
        {
            if (radio == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_INVALID_RADIO;
            lock (_sync)
            {
                if (_monitoring) return (int)wclBluetoothError.WCL_E_BLUETOOTH_LE_ALREADY_STARTED;
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), RadioAir.AirPort));
                }
                catch (SocketException)
                {
                    socket.Close();
                    return (int)wclBluetoothError.WCL_E_BLUETOOTH_LISTEN_FAILED;
                }
                _socket = socket;
                _monitoring = true;
                long self = radio.Address;
                _thread = RadioAir.Run(() => Receive(socket, self));
            }
            return 0;
        }

        public int Stop()
        {
            Socket socket;
            Thread thread;
            lock (_sync)
            {
                if (!_monitoring) return (int)wclBluetoothError.WCL_E_BLUETOOTH_LE_NOT_STARTED;
                socket = _socket;
                thread = _thread;
                _socket = null;
                _monitoring = false;
            }
            socket.Close();
            if (thread != Thread.CurrentThread) thread.Join();
            OnStopped?.Invoke(this, EventArgs.Empty);
            return 0;
        }

        private void Receive(Socket socket, long self)
        {
            OnStarted?.Invoke(this, EventArgs.Empty);
            byte[] buffer = new byte[2048];
            while (true)
            {
                int n;
                try
                {
                    n = socket.Receive(buffer);
                }
                catch (Exception)
                {
                    return;
                }
                if (n < 11)
                {
                    if (_socket != socket) return;
                    continue;
                }
                long address = RadioAir.GetInt64(buffer, 0);
                if (address == self) continue;
                byte[] data = new byte[n - 11];
                Buffer.BlockCopy(buffer, 11, data, 0, data.Length);
                OnManufacturerRawFrame?.Invoke(this, address, DateTime.Now.Ticks, unchecked((sbyte)buffer[10]),
                    (ushort)(buffer[8] | (buffer[9] << 8)), data);
            }
        }
    }
}
