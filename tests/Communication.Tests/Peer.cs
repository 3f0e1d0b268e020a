using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Communication.Tests
{
    /// <summary>
    /// A phone or PC played over the loopback air with plain sockets: the SPP handshake and frames,
    /// beacon datagrams, the file channel and the GATT lines.
    /// </summary>
    class Peer : IDisposable
    {
        private static int _next = 0xD000;

        public readonly long Address;
        public readonly string Name;
        private TcpClient _tcp;
        private TcpListener _listener;
        private NetworkStream _stream;

        public Peer(string name = "phone", long address = 0)
        {
            Address = address != 0 ? address : 0x00A0B0C00000L | (uint)Interlocked.Increment(ref _next);
            Name = name;
        }

        public int Port { get { return (int)(Address & 0xFFFF); } }

        public static byte[] Frame(int type, byte[] payload)
        {
            var frame = new byte[5 + payload.Length];
            frame[0] = (byte)type;
            frame[1] = (byte)(payload.Length >> 24);
            frame[2] = (byte)(payload.Length >> 16);
            frame[3] = (byte)(payload.Length >> 8);
            frame[4] = (byte)payload.Length;
            payload.CopyTo(frame, 5);
            return frame;
        }

        public static byte[] TextFrame(object json)
        {
            return Frame(1, Encoding.UTF8.GetBytes(json is string ? (string)json : JObject.FromObject(json).ToString()));
        }

        /// <summary>
        /// Connects to the app's SPP server with the handshake: 8-byte address, name length, name.
        /// </summary>
        public Peer ConnectSpp()
        {
            _tcp = new TcpClient("127.0.0.1", TestApp.RadioPort);
            _stream = _tcp.GetStream();
            var name = Encoding.UTF8.GetBytes(Name);
            Send(BitConverter.GetBytes(Address).Concat(new[] { (byte)name.Length }).Concat(name).ToArray());
            return this;
        }

        /// <summary>
        /// Listens where the app's SPP client connects to this address.
        /// </summary>
        public Peer ListenSpp()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            return this;
        }

        /// <summary>
        /// Takes the app's SPP connection and its handshake.
        /// </summary>
        public void AcceptSpp()
        {
            Accept(_listener);
            var head = ReadExact(9);
            ReadExact(head[8]);
        }

        public Peer Accept(TcpListener listener)
        {
            _tcp = AcceptFrom(listener);
            _stream = _tcp.GetStream();
            return this;
        }

        private static TcpClient AcceptFrom(TcpListener listener)
        {
            var accept = listener.AcceptTcpClientAsync();
            if (!accept.Wait(5000))
            {
                throw new TimeoutException("no connection");
            }
            return accept.Result;
        }

        /// <summary>
        /// Opens the app's file channel and says hello with this address.
        /// </summary>
        public Peer FileChannel()
        {
            return new Peer(Name, Address).ConnectFileChannel();
        }

        private Peer ConnectFileChannel()
        {
            _tcp = new TcpClient("127.0.0.1", Communication.Wifi.WifiWraper.GetInstance().FileServerPort);
            _stream = _tcp.GetStream();
            SendText(new { cmd = "hello", blueaddr = Address.ToString("X") });
            return this;
        }

        public void Send(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
        }

        public void SendText(object json)
        {
            Send(TextFrame(json));
        }

        private byte[] ReadExact(int count)
        {
            var data = new byte[count];
            _tcp.ReceiveTimeout = 5000;
            for (int done = 0; done < count;)
            {
                int n = _stream.Read(data, done, count - done);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += n;
            }
            return data;
        }

        /// <summary>
        /// The next frame: its type and payload.
        /// </summary>
        public KeyValuePair<int, byte[]> ReadFrame()
        {
            var head = ReadExact(5);
            int length = (head[1] << 24) | (head[2] << 16) | (head[3] << 8) | head[4];
            return new KeyValuePair<int, byte[]>(head[0], ReadExact(length));
        }

        public JObject ReadJson()
        {
            var frame = ReadFrame();
            return JObject.Parse(Encoding.UTF8.GetString(frame.Value));
        }

        /// <summary>
        /// Reads texts until one with that "type" (or "cmd") comes.
        /// </summary>
        public JObject ReadUntil(object type)
        {
            while (true)
            {
                var job = ReadJson();
                if ((job["type"] ?? job["cmd"]).ToString() == type.ToString())
                {
                    return job;
                }
            }
        }

        /// <summary>
        /// True when the app closed the link within the time.
        /// </summary>
        public bool WaitClosed(int ms = 5000)
        {
            _tcp.ReceiveTimeout = ms;
            try
            {
                while (_stream.Read(new byte[1024], 0, 1024) > 0)
                {
                }
                return true;
            }
            catch (IOException)
            {
                return _tcp.Client.Poll(0, SelectMode.SelectRead) && _tcp.Available == 0;
            }
        }

        /// <summary>
        /// One advertisement datagram on the air: address, company id, RSSI, data.
        /// </summary>
        public static void Beacon(long address, byte[] data, ushort companyId = 0x02C5)
        {
            using (var udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                var datagram = BitConverter.GetBytes(address).Concat(BitConverter.GetBytes(companyId)).Concat(new byte[] { 0xCE }).Concat(data).ToArray();
                udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Parse("127.255.255.255"), TestApp.AirPort));
            }
        }

        /// <summary>
        /// A phone beacon part: access-point address (most significant byte first), part count,
        /// part number, on part 1 the Bluetooth address, then the name text.
        /// </summary>
        public static byte[] PhoneFrame(long apAddr, int count, int index, long blueAddr, string text)
        {
            var frame = BitConverter.GetBytes(apAddr).Take(6).Reverse().Concat(new[] { (byte)count, (byte)index }).ToList();
            if (index == 1)
            {
                frame.AddRange(BitConverter.GetBytes(blueAddr).Take(6).Reverse());
            }
            frame.AddRange(Encoding.UTF8.GetBytes(text));
            return frame.ToArray();
        }

        /// <summary>
        /// Serves GATT lines on this address's port once: S, C and W; the writes are kept.
        /// </summary>
        public List<string> ServeGatt(params string[] services)
        {
            var writes = new List<string>();
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(() =>
            {
                using (var tcp = AcceptFrom(listener))
                {
                    listener.Stop();
                    var reader = new StreamReader(tcp.GetStream());
                    var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line == "S")
                        {
                            writer.WriteLine(string.Join(",", services));
                        }
                        else if (line.StartsWith("C "))
                        {
                            writer.WriteLine("FF01,FF02");
                        }
                        else
                        {
                            lock (writes)
                            {
                                writes.Add(line);
                            }
                            writer.WriteLine("OK");
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            return writes;
        }

        public void Dispose()
        {
            if (_tcp != null)
            {
                _tcp.Close();
            }
            if (_listener != null)
            {
                _listener.Stop();
            }
        }
    }
}
