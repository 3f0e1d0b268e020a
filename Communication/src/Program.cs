/*
 * Runs the program as a console. Start brings up the transfer manager, Wi-Fi and Bluetooth and
 * prints every event the screen would show; Main then feeds each input line to Run until end of
 * input or "quit". Run maps accept, reject and cancel onto transfer ids, and send, connect, notify
 * and disconnect onto Bluetooth addresses found by BlueToothQueue. Any disconnect, asked for here
 * or by the peer, schedules the Wi-Fi services to start again a second later.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;

namespace Communication
{
    /// <summary>
    /// The program's shell: starts Bluetooth and the Wi-Fi services, prints what happens, and
    /// maps one command a line onto the calls the screen makes.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Start();
            string line;
            // Leading and trailing spaces are ignored when checking for "quit"; end of input also
            // ends the loop.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex)
                {
                    // An exception from one command is printed, and the loop goes on to the next
                    // line.
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            // Bluetooth is turned off, then the Wi-Fi services are closed, before the process
            // exits.
            BlueToothDevice.GetInstance().TurnOff();
            WifiWraper.GetInstance().CloseAll();
            Environment.Exit(0);
        }

        /// <summary>
        /// Starts Bluetooth (the scan, then the SPP server and the beacon) and the file server.
        /// </summary>
        internal static void Start()
        {
            new Application();
            TransManager.Instance.Initialize();
            WifiWraper.GetInstance().Initialize();
            // Handlers are attached before Bluetooth is turned on, so events raised while it
            // starts are printed too.
            BlueToothQueue.GetInstance().OnSearchedEndPoint += (end, add) =>
                Console.WriteLine("{0} {1:X12} {2} {3}", add ? "found" : "lost", end.BlueAddr, end.EndType, end.UserName);
            CommunicationLayer.Instance.OnConnectStatusChanged += (end, state) => Console.WriteLine("status {0} {1}", end, state);
            CommunicationLayer.Instance.OnSettingConfigChanged += settings =>
                Console.WriteLine("settings " + string.Join(", ", settings.Select(s => s.Key + "=" + s.Value)));
            TransManager.Instance.RevicedTransRequest += t =>
                Console.WriteLine("request {0} {1} {2} bytes from {3}", t.TransId, t.Package.Name, t.Package.Size, t.EndUser);
            TransManager.Instance.RevicedTransCancel += t => Console.WriteLine("cancelled {0} {1}", t.TransId, t.Package.Name);
            BlueToothDevice.GetInstance().OnSeriveReviceData += OnPeerText;
            BlueToothDevice.GetInstance().OnClientReviceData += OnPeerText;
            WifiWraper.GetInstance().OnRevCommandData += OnPeerText;

            var bluetooth = BlueToothDevice.GetInstance();
            bluetooth.TurnOn();
            Console.WriteLine(bluetooth.OpenBlueTooth() ? "bluetooth open" : "bluetooth failed to open");
            // Blocks until the Wi-Fi services have started, so the port printed next is read after
            // start-up.
            WifiWraper.GetInstance().StartWifiMantual().Wait();
            Console.WriteLine("file server port " + WifiWraper.GetInstance().FileServerPort);
        }

        internal static void Run(string[] words)
        {
            if (words.Length == 0)
            {
                return;
            }
            if (words[0] == "accept" || words[0] == "reject" || words[0] == "cancel")
            {
                // The second word is the transfer id, as printed by the "request" line.
                var trans = words.Length > 1 ? TransManager.Queue.Find(words[1]) : null;
                if (trans == null)
                {
                    Console.WriteLine("unknown transfer");
                }
                else if (words[0] == "accept")
                {
                    TransManager.Instance.SendServerAcceptTrans(trans);
                }
                else if (words[0] == "reject")
                {
                    TransManager.Instance.SendServerRejectTrans(trans);
                }
                else
                {
                    TransManager.Instance.SendReviceCanelTrans(trans);
                }
                return;
            }
            if (words[0] != "send" && words[0] != "connect" && words[0] != "notify" && words[0] != "disconnect")
            {
                Console.WriteLine("unknown command: " + words[0]);
                return;
            }
            ulong addr;
            // The second word is the end's Bluetooth address in hex with no prefix or colons, as
            // the "found" line prints it, e.g. 001A7DDA7113.
            var end = words.Length > 1 && ulong.TryParse(words[1], NumberStyles.HexNumber, null, out addr) ? BlueToothQueue.GetInstance().Find(addr) : null;
            if (end == null)
            {
                Console.WriteLine("unknown end");
            }
            else if (words[0] == "send")
            {
                // Every word after the address is a file path, made absolute against the current
                // directory.
                Send(end, words.Skip(2).Select(Path.GetFullPath).ToArray());
            }
            else if (words[0] == "connect")
            {
                // The Wi-Fi services are started, and waited for, before the Bluetooth connection
                // is asked for.
                WifiWraper.GetInstance().StartWifiMantual().Wait();
                BlueToothDevice.GetInstance().Connect(end);
            }
            else if (words[0] == "notify")
            {
                BlueToothDevice.GetInstance().NotifyPhoneEnd(end, string.Empty);
            }
            else if (end.ConntionState == EmConnState.BlueTooth_Connecting)
            {
                TransManager.Instance.DoUserCancelConnecting(end);
                StartWifiAfterRelease();
            }
            else
            {
                TransManager.Instance.DoUserDisconnected(end);
                StartWifiAfterRelease();
            }
        }

        /// <summary>
        /// A peer's disconnect request, by Bluetooth or the command channel, ends in DisposeAllDevice.
        /// </summary>
        static void OnPeerText(ShareEndUser end, string text)
        {
            // A missing "type" gives null, which never equals the code; text that is not JSON
            // throws from Parse.
            if (JObject.Parse(text).Value<int?>("type") == (int)NDataType.DISCONNECT_REQUEST)
            {
                StartWifiAfterRelease();
            }
        }

        /// <summary>
        /// Every disconnect ends in DisposeAllDevice (at most 600 ms after it begins), which stops
        /// the Wi-Fi services; as ReConnecting does, they are started again for the next connection.
        /// </summary>
        static void StartWifiAfterRelease()
        {
            // The 1000 ms delay outlasts the 600 ms that DisposeAllDevice may take, so the
            // services start after it has stopped them.
            DelayWorker.DelayInvoke(1000, () => WifiWraper.GetInstance().StartWifiMantual().Wait());
        }

        static void Send(ShareEndUser end, string[] files)
        {
            if (files.Length == 0)
            {
                Console.WriteLine("no file");
                return;
            }
            // A path with no file behind it throws when its length is read, and Main's loop prints
            // the error.
            var inner = files.Select(f => new FileInfo(f)).Select(f => new PacketFile { Name = f.Name, FileFullPath = f.FullName, FileSize = f.Length, Size = f.Length }).ToList();
            PackageBase package = inner[0];
            if (files.Length > 1)
            {
                // Built with 0 placeholders, so only the real files go in. The package takes the
                // first file's name and the summed size: files of 10 and 30 bytes give a Size of
                // 40.
                var multi = new PacketMultiFile(0) { Name = inner[0].Name, Size = inner.Sum(f => f.Size) };
                multi.InnerFiles.AddRange(inner);
                package = multi;
            }
            TransManager.Instance.StartTransPack(package, end);
        }
    }
}
