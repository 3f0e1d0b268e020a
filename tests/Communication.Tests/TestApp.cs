using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Communication.Common;
using Communication.Model;
using Microsoft.Win32;
using NLog.Config;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Communication.Tests
{
    /// <summary>
    /// The program started once in this process as Program.Start does it, with the stand-in radio
    /// on its own address and air port, received files in a temporary folder, the hotspot settings
    /// in Mono's registry, and the log kept for the tests to read.
    /// </summary>
    static class TestApp
    {
        /// <summary>
        /// The low 16 bits give the SPP server port: 0xC3C8 is 50120.
        /// </summary>
        public const long RadioAddress = 0x0000A1B2C3C8;
        /// <summary>
        /// Air port for beacon datagrams, passed to the program as STUB_BT_AIR_PORT.
        /// </summary>
        public const int AirPort = 47311;
        public const string HotspotSsid = "TestHotspot";
        public const string HotspotKey = "secret123";
        /// <summary>
        /// A folder per process id, so two test runs on one machine do not share files.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "comm-tests-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Every NLog message plus its exception text; Logs is also the lock that guards _started.
        /// </summary>
        public static readonly List<string> Logs = new List<string>();
        /// <summary>
        /// Every OnConnectStatusChanged call, in arrival order; HasStatus searches it.
        /// </summary>
        public static readonly List<KeyValuePair<ShareEndUser, EmUserUIState>> Statuses = new List<KeyValuePair<ShareEndUser, EmUserUIState>>();
        public static readonly List<TransferInfo> Requests = new List<TransferInfo>();
        public static readonly List<TransferInfo> Cancels = new List<TransferInfo>();
        public static readonly List<KeyValuePair<ShareEndUser, bool>> Searched = new List<KeyValuePair<ShareEndUser, bool>>();
        public static readonly List<Dictionary<string, string>> Settings = new List<Dictionary<string, string>>();

        public static int RadioPort { get { return (int)(RadioAddress & 0xFFFF); } }

        private static bool _started;

        /// <summary>
        /// Starts the program on the first call.
        /// </summary>
        public static void Start()
        {
            // Check-and-set under the lock, so only the first caller goes on to start the program.
            lock (Logs)
            {
                if (_started)
                {
                    return;
                }
                _started = true;
            }
            // All of these are set before Program.Start runs, in this same process.
            Environment.SetEnvironmentVariable("STUB_BT_ADDRESS", RadioAddress.ToString("X12"));
            Environment.SetEnvironmentVariable("STUB_BT_NAME", "test-pc");
            Environment.SetEnvironmentVariable("STUB_BT_AIR_PORT", AirPort.ToString());
            // Sets Mono's registry location to the test folder before Registry is first used, so
            // the writes below stay in temp.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            // A 200-byte value: the SSID in UTF-16 from byte 4 ("TestHotspot" is 22 bytes, so
            // bytes 4 to 25) and the key from byte 70 (18 bytes, so 70 to 87); every other byte
            // stays zero.
            var settings = new byte[200];
            Encoding.Unicode.GetBytes(HotspotSsid).CopyTo(settings, 4);
            Encoding.Unicode.GetBytes(HotspotKey).CopyTo(settings, 70);
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\icssvc\\Settings").SetValue("PrivateConnectionSettings", settings);

            // Replaces the NLog setup with one target for all levels. When there is no exception,
            // the entry is the message plus a trailing space.
            var config = new LoggingConfiguration();
            var target = new MethodCallTarget("logs", (info, args) =>
            {
                lock (Logs)
                {
                    Logs.Add(info.FormattedMessage + " " + info.Exception);
                }
            });
            config.AddRuleForAllLevels(target);
            NLog.LogManager.Configuration = config;

            // Set before start, so received files land in Folder/received.
            EvritraBusiness.StorePath = Path.Combine(Folder, "received");
            // Handlers are attached before Program.Start, so events raised while it starts are
            // recorded too.
            CommunicationLayer.Instance.OnConnectStatusChanged += (end, state) => Add(Statuses, new KeyValuePair<ShareEndUser, EmUserUIState>(end, state));
            CommunicationLayer.Instance.OnSettingConfigChanged += values => Add(Settings, values);
            TransManager.Instance.RevicedTransRequest += trans => Add(Requests, trans);
            TransManager.Instance.RevicedTransCancel += trans => Add(Cancels, trans);
            BlueTooth.BlueToothQueue.GetInstance().OnSearchedEndPoint += (end, add) => Add(Searched, new KeyValuePair<ShareEndUser, bool>(end, add));
            // Program.Start runs on a thread-pool thread, and this call waits until it returns.
            System.Threading.Tasks.Task.Run(() => Program.Start()).Wait();
            // The "StartBeacon" log line is the sign that the app is ready for peers.
            Assert.True(WaitFor(() => Logged("StartBeacon")), "the SPP server and beacon did not start");
        }

        /// <summary>
        /// Evaluates the condition at least once and polls every 20 ms; it returns false only after
        /// more than ms milliseconds without success.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static void Add<T>(List<T> list, T item)
        {
            lock (list)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Waits for an item of the list that matches; null when none comes.
        /// </summary>
        public static T Wait<T>(List<T> list, Func<T, bool> match, int ms = 5000)
        {
            // Stays default when nothing matches in time: null for classes, or a pair with a null
            // Key, which HasStatus relies on.
            T found = default(T);
            WaitFor(() =>
            {
                lock (list)
                {
                    found = list.FirstOrDefault(match);
                    // Any is checked as well as FirstOrDefault, because a matching item can equal
                    // default for value types.
                    return list.Any(match);
                }
            }, ms);
            return found;
        }

        public static bool Logged(string text)
        {
            lock (Logs)
            {
                return Logs.Any(l => l.Contains(text));
            }
        }

        public static int Count(string text)
        {
            lock (Logs)
            {
                return Logs.Count(l => l.Contains(text));
            }
        }

        public static bool HasStatus(ShareEndUser end, EmUserUIState state)
        {
            // A default KeyValuePair has a null Key, so a null Key means the status never came.
            return Wait(Statuses, s => s.Key == end && s.Value == state).Key != null;
        }

        /// <summary>
        /// Runs an action that ends in DisposeAllDevice (which stops the file server and the
        /// Wi-Fi services), then waits for the program to start them again.
        /// </summary>
        public static void StopsWifi(Action disposeAll)
        {
            // Counts are taken first, so only log lines written after the action count; earlier
            // tests' stops and starts are ignored.
            var stops = Count("file server stopped");
            var starts = Count("file server started");
            disposeAll();
            Assert.True(WaitFor(() => Count("file server stopped") > stops));
            Assert.True(WaitFor(() => Count("file server started") > starts), "the file server was not started again");
        }

        /// <summary>
        /// Runs the test with TransManager using the context of that application mode.
        /// </summary>
        public static void WithMode(EMApplicationMode mode, Action test)
        {
            // Swaps the private transContext field by reflection, and the finally block puts the
            // old one back, so later tests see the usual context.
            var field = typeof(TransManager).GetField("transContext", BindingFlags.NonPublic | BindingFlags.Instance);
            var saved = field.GetValue(TransManager.Instance);
            // ScreenCopy gets TransMngScreenCopy; every other mode gets TransMngQuickPost.
            field.SetValue(TransManager.Instance, mode == EMApplicationMode.ScreenCopy ? (ITransContext)new TransMngScreenCopy() : new TransMngQuickPost());
            try
            {
                test();
            }
            finally
            {
                field.SetValue(TransManager.Instance, saved);
            }
        }

        /// <summary>
        /// An end connected to the app's SPP server, found by its address.
        /// </summary>
        public static ShareEndUser Connected(Peer peer)
        {
            Start();
            peer.ConnectSpp();
            ShareEndUser end = null;
            // end is assigned inside the condition; the wait ends only when the queue knows the
            // address as a ulong and its BlueClient reports connected.
            Assert.True(WaitFor(() => (end = BlueTooth.BlueToothQueue.GetInstance().Find((ulong)peer.Address)) != null && end.BlueClient.IsConnected));
            return end;
        }
    }
}
