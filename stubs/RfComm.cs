// Stand-in for the Bluetooth library's RFCOMM client and server: carries the link over loopback TCP.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace wclCommunication
{
    public class wclClientDataConnection
    {
    }
}

namespace wclBluetooth
{
    using wclCommunication;

    public class wclRfCommServer
    {
        private readonly object _sync = new object();
        private readonly List<wclRfCommServerClientConnection> _clients = new List<wclRfCommServerClientConnection>();
        private TcpListener _listener;

        /// <summary>
        /// These four properties are kept but never read in this stub. It listens on a loopback
        /// port derived from the radio address alone and publishes no service record, unlike a real
        /// RFCOMM server, which registers its service so that clients can find it.
        /// </summary>
        public bool Authentication { get; set; }
        public bool Encryption { get; set; }
        public Guid Service { get; set; }
        public string ServiceName { get; set; }

        public event Action<object, wclRfCommServerClientConnection, int> OnConnect;
        public event Action<object, wclRfCommServerClientConnection, byte[]> OnData;
        public event Action<object, wclRfCommServerClientConnection, int> OnDisconnect;

        public int Listen(wclBluetoothRadio radio)
        {
            if (radio == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_INVALID_RADIO;
            TcpListener listener;
            lock (_sync)
            {
                if (_listener != null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_ALREADY_LISTENING;
                listener = new TcpListener(IPAddress.Loopback, RadioAir.Port(radio.Address));
                try
                {
                    listener.Start();
                }
                catch (SocketException)
                {
                    return (int)wclBluetoothError.WCL_E_BLUETOOTH_LISTEN_FAILED;
                }
                _listener = listener;
            }
            RadioAir.Run(() => AcceptLoop(listener));
            return 0;
        }

        public int Close()
        {
            wclRfCommServerClientConnection[] clients;
            lock (_sync)
            {
                if (_listener != null) _listener.Stop();
                _listener = null;
                clients = _clients.ToArray();
            }
            foreach (wclRfCommServerClientConnection client in clients) client.Disconnect();
            return 0;
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                RadioAir.Run(() => Serve(listener, tcp));
            }
        }

        private void Serve(TcpListener listener, TcpClient tcp)
        {
            NetworkStream stream = tcp.GetStream();
            byte[] head = new byte[9];
            byte[] name = null;
            try
            {
                if (RadioAir.ReadExact(stream, head))
                {
                    name = new byte[head[8]];
                    if (!RadioAir.ReadExact(stream, name)) name = null;
                }
            }
            catch (Exception)
            {
                name = null;
            }
            var conn = new wclRfCommServerClientConnection(RadioAir.GetInt64(head, 0), tcp);
            lock (_sync)
            {
                if (name == null || _listener != listener)
                {
                    tcp.Close();
                    return;
                }
                _clients.Add(conn);
            }
            RadioAir.RemoteNames[conn.Address] = Encoding.UTF8.GetString(name);
            OnConnect?.Invoke(this, conn, 0);
            int reason = RadioAir.ReadLoop(stream, chunk => OnData?.Invoke(this, conn, chunk), () => conn.ClosedLocally);
            conn.Closed();
            lock (_sync) _clients.Remove(conn);
            OnDisconnect?.Invoke(this, conn, reason);
        }
    }

    public class wclRfCommServerClientConnection
    {
        private readonly object _sync = new object();
        private readonly object _writeSync = new object();
        private readonly TcpClient _tcp;
        private volatile bool _connected = true;

        internal wclRfCommServerClientConnection(long address, TcpClient tcp)
        {
            Address = address;
            _tcp = tcp;
        }

        public long Address { get; private set; }

        public bool Connected { get { return _connected; } }

        internal bool ClosedLocally { get; private set; }

        public int Write(byte[] data)
        {
            return RadioAir.Write(_connected ? _tcp : null, _writeSync, data);
        }

        public int Disconnect()
        {
            lock (_sync)
            {
                if (!_connected) return (int)wclBluetoothError.WCL_E_BLUETOOTH_NOT_CONNECTED;
                _connected = false;
                ClosedLocally = true;
            }
            RadioAir.Shut(_tcp);
            return 0;
        }

        internal void Closed()
        {
            _connected = false;
            _tcp.Close();
        }
    }

    public class wclRfCommClient
    {
        private readonly object _sync = new object();
        private readonly object _writeSync = new object();
        private TcpClient _tcp;
        private bool _busy;
        private volatile bool _connected;
        private volatile bool _closedLocally;

        public wclRfCommClient()
        {
            Timeout = 10000;
        }

        /// <summary>
        /// Authentication, Encryption, Channel and Service have no effect in this stub. Connect
        /// finds the server only by the port derived from Address, with no pairing or service
        /// lookup as a real RFCOMM client performs.
        /// </summary>
        public bool Authentication { get; set; }
        public bool Encryption { get; set; }
        public uint Timeout { get; set; }
        public byte Channel { get; set; }
        public Guid Service { get; set; }
        public long Address { get; set; }

        public bool Connected { get { return _connected; } }

        public event Action<object, int> OnConnect;
        public event Action<object, byte[]> OnData;
        public event Action<object, int> OnDisconnect;
        public event Action<object, wclClientDataConnection> OnCreateProcessor;
        public event Action<object, wclClientDataConnection> OnDestroyProcessor;

        public int Connect(wclBluetoothRadio radio)
        {
            if (radio == null) return (int)wclBluetoothError.WCL_E_BLUETOOTH_INVALID_RADIO;
            lock (_sync)
            {
                if (_busy) return (int)wclBluetoothError.WCL_E_BLUETOOTH_ALREADY_CONNECTED;
                _busy = true;
                _closedLocally = false;
            }
            byte[] handshake = Handshake(radio.Address, radio.Name);
            int port = RadioAir.Port(Address);
            int timeout = (int)Math.Min(Timeout, int.MaxValue);
            RadioAir.Run(() => Run(handshake, port, timeout));
            return 0;
        }

        public int Write(byte[] data)
        {
            return RadioAir.Write(_connected ? _tcp : null, _writeSync, data);
        }

        public int Disconnect()
        {
            TcpClient tcp;
            lock (_sync)
            {
                if (!_connected) return (int)wclBluetoothError.WCL_E_BLUETOOTH_NOT_CONNECTED;
                _connected = false;
                _closedLocally = true;
                tcp = _tcp;
            }
            RadioAir.Shut(tcp);
            return 0;
        }

        private static byte[] Handshake(long address, string name)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name ?? string.Empty);
            int length = Math.Min(nameBytes.Length, 255);
            byte[] handshake = new byte[9 + length];
            RadioAir.PutInt64(handshake, 0, address);
            handshake[8] = (byte)length;
            Buffer.BlockCopy(nameBytes, 0, handshake, 9, length);
            return handshake;
        }

        private void Run(byte[] handshake, int port, int timeout)
        {
            var tcp = new TcpClient();
            try
            {
                IAsyncResult pending = tcp.BeginConnect(IPAddress.Loopback, port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(timeout)) throw new TimeoutException();
                tcp.EndConnect(pending);
                tcp.GetStream().Write(handshake, 0, handshake.Length);
            }
            catch (Exception)
            {
                tcp.Close();
                lock (_sync) _busy = false;
                OnConnect?.Invoke(this, (int)wclBluetoothError.WCL_E_BLUETOOTH_CONNECT_FAILED);
                return;
            }
            var processor = new wclClientDataConnection();
            lock (_sync)
            {
                _tcp = tcp;
                _connected = true;
            }
            OnCreateProcessor?.Invoke(this, processor);
            OnConnect?.Invoke(this, 0);
            int reason = RadioAir.ReadLoop(tcp.GetStream(), chunk => OnData?.Invoke(this, chunk), () => _closedLocally);
            tcp.Close();
            lock (_sync)
            {
                _connected = false;
                _tcp = null;
                _busy = false;
            }
            OnDisconnect?.Invoke(this, reason);
            OnDestroyProcessor?.Invoke(this, processor);
        }
    }
}
