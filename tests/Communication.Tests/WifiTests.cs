/*
 * Exercises WifiWraper, WifiDirectServer, CWiFiSoftApClient and BlueToothDevice against TestApp,
 * reaching private members by reflection where no public path exists. Several tests change shared
 * global state, such as the hotspot settings, WLAN and radio power, the P2P confirmations and
 * EvritraBusiness flags, and put it back in finally blocks so that later tests start from the
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Windows.Devices.WiFiDirect;
using Xunit;

namespace Communication.Tests
{
    public class WifiTests
    {
        /// <summary>
        /// Private instance members: used to call NetworkAvailabilityEventArgs' non-public
        /// constructor and to reach WifiWraper's handler and WifiDirectServer's device list.
        /// </summary>
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void FileServerListensAndNetChangeCountsOnlyWhileDirectRuns()
        {
            TestApp.Start();
            var w = WifiWraper.GetInstance();
            Assert.True(w.FileServerPort > 0);
            using (var c = new TcpClient("127.0.0.1", w.FileServerPort))
            {
                Assert.True(c.Connected);
            }
            // Event args that report the network as unavailable, built through the constructor's
            // single bool argument.
            var e = Activator.CreateInstance(typeof(NetworkAvailabilityEventArgs), Priv, null, new object[] { false }, null);
            var changed = typeof(WifiWraper).GetMethod("NetworkChange_NetworkAvailabilityChanged", Priv);
            try
            {
                // The flag follows the direct server: the handler sets it while the server runs,
                // StopWifiServer clears it, and the same event after the stop leaves it false.
                changed.Invoke(w, new[] { null, e });
                Assert.True(w.IsNetChanged);
                w.StopWifiServer();
                Assert.False(w.IsNetChanged);
                changed.Invoke(w, new[] { null, e });
                Assert.False(w.IsNetChanged);
            }
            finally
            {
                w.StopFileTransServer();
                // Runs StartWifiMantual on a pool thread and blocks until it finishes, so its
                // continuations do not need the test thread.
                Task.Run(() => w.StartWifiMantual().Wait()).Wait();
            }
            // After the restart a peer's file channel must still deliver text, and the peer's join
            // must be logged exactly once.
            using (var peer = new Peer())
            using (var files = peer.FileChannel())
            {
                files.SendText(new { cmd = "after-hello" });
                Assert.True(TestApp.WaitFor(() => TestApp.Logged("after-hello")));
                Assert.Equal(1, TestApp.Count("OnWifiClientConnect join in " + peer.Address.ToString("X")));
            }
        }

        [Fact]
        public void HotspotSsidAndKeyReadCachedWrittenWithinLimits()
        {
            TestApp.Start();
            var w = WifiWraper.GetInstance();
            string pwd = null;
            try
            {
                Assert.Equal(Tuple.Create(TestApp.HotspotSsid, TestApp.HotspotKey), w.GetNetAndPwdInfor());
                w.GetSSID(ref pwd);
                Assert.True(WifiWraper.SetSSID_Pwd("NewNet", "newkey12"));
                Assert.Equal(Tuple.Create("NewNet", "newkey12"), w.GetNetAndPwdInfor());
                Assert.Equal("NewNet", w.GetSSID(ref pwd));
                Assert.Equal("newkey12", pwd);
                // Limits: an SSID of 1 to 32 characters and a key of at most 63; the 33-character,
                // empty and 64-character writes fail and leave the cached pair as it was, while
                // the 32/63 pair is accepted.
                Assert.False(WifiWraper.SetSSID_Pwd(new string('s', 33), "k"));
                Assert.False(WifiWraper.SetSSID_Pwd("", "k"));
                Assert.False(WifiWraper.SetSSID_Pwd("s", new string('k', 64)));
                Assert.Equal(Tuple.Create("NewNet", "newkey12"), w.GetNetAndPwdInfor());
                var max = Tuple.Create(new string('s', 32), new string('k', 63));
                Assert.True(WifiWraper.SetSSID_Pwd(max.Item1, max.Item2));
                Assert.Equal(max, w.GetNetAndPwdInfor());
            }
            finally
            {
                // Puts TestApp's hotspot values back even when an assertion fails.
                WifiWraper.SetSSID_Pwd(TestApp.HotspotSsid, TestApp.HotspotKey);
            }
        }

        [Fact]
        public void WlanJoinedSsidFreqThenOffAndOn()
        {
            var ap = new CWiFiSoftApClient();
            ap.OpenWifiSoftApClient("HomeNet", "password1");
            Assert.True(ap.bSoftClientCon);
            var info = WifiWraper.GetCurrConnSSID();
            Assert.Equal("HomeNet", info.SSID);
            Assert.False(string.IsNullOrEmpty(info.BSSID));
            Assert.Equal(5180, WifiWraper.GetCurrConnFreq());
            // SimulatedWiFi.Channel is a private static field in the wclWiFi assembly; after it is
            // set to 6 the frequency follows the 2.4 GHz channel plan, 2407 + 5 × 6 = 2437 MHz.
            var channel = typeof(wclWiFi.wclWiFiClient).Assembly.GetType("wclWiFi.SimulatedWiFi").GetField("Channel", BindingFlags.NonPublic | BindingFlags.Static);
            channel.SetValue(null, 6);
            Assert.Equal(2437, WifiWraper.GetCurrConnFreq());
            try
            {
                // With WLAN off there is no joined network, so the SSID info is null and the
                // frequency 0; the finally block switches WLAN back on.
                WifiWraper.ChangeWlanState(false);
                Assert.False(WifiWraper.GetWlanState());
                Assert.Null(WifiWraper.GetCurrConnSSID());
                Assert.Equal(0, WifiWraper.GetCurrConnFreq());
            }
            finally
            {
                WifiWraper.ChangeWlanState(true);
            }
            Assert.True(WifiWraper.GetWlanState());
        }

        [Fact]
        public void P2pReadyNeedsBothConfirmations()
        {
            var w = WifiWraper.GetInstance();
            // ReadyToConnect needs both a connect and a response confirmation since the last
            // reset; two connect confirmations are not enough, and neither is either kind on its
            // own.
            w.RestUpdateConfirm();
            Assert.False(w.ReadyToConnect());
            w.UpdateConnectConfirm();
            w.UpdateConnectConfirm();
            Assert.False(w.ReadyToConnect());
            w.UpdateResponseConfirm();
            Assert.True(w.ReadyToConnect());
            w.RestUpdateConfirm();
            w.UpdateResponseConfirm();
            Assert.False(w.ReadyToConnect());
            w.RestUpdateConfirm();
            w.UpdateConnectConfirm();
            Assert.False(w.ReadyToConnect());
            w.RestUpdateConfirm();
        }

        [Fact]
        public void TcpPingOpenAndClosedPort()
        {
            // Port 0 lets the system pick a free port; once the listener stops, nothing is bound
            // there, so the same ping must return false.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            Assert.True(WifiWraper.GetInstance().AsynTestPing("127.0.0.1", port).Result);
            l.Stop();
            Assert.False(WifiWraper.GetInstance().AsynTestPing("127.0.0.1", port).Result);
        }

        [Fact]
        public void RadioOpenDiscoverCloseState()
        {
            TestApp.Start();
            var bt = new BlueToothDevice();
            bt.Initialize();
            // The radio starts closed, and StartWorking(true) and StartWorking(false) each return
            // 0 and switch the state; CloseBlueTooth then returns false, and the radio is still
            // available until TurnOff.
            Assert.False(bt.CheckBluetoothState());
            Assert.Equal(0, bt.StartWorking(true));
            Assert.True(bt.CheckBluetoothState());
            Assert.Equal(0, bt.StartWorking(false));
            Assert.False(bt.CheckBluetoothState());
            Assert.False(bt.CloseBlueTooth());
            Assert.True(bt.IsAvailable());
            var radio = new wclBluetooth.wclBluetoothManager()[0];
            try
            {
                Assert.Equal(0, bt.TurnOff());
                Assert.False(radio.Available);
            }
            finally
            {
                // Switches radio 0 back on, so later tests find it available.
                radio.TurnOn();
            }
        }

        [Fact]
        public void DirectStartKeepsDeviceStopDisposesIt()
        {
            var s = WifiDirectServer.Instance;
            var list = (List<ConnectedDevice>)typeof(WifiDirectServer).GetField("_devices", Priv).GetValue(s);
            EvritraBusiness.PhoneAsP2POwner = true;
            try
            {
                WifiWraper.GetInstance().RestUpdateConfirm();
                s.setTargetWifiAddr("aa:bb:cc:dd:ee:ff");
                // Start is async void, so the test polls the private list under its lock until the
                // device appears.
                s.Start(new ShareEndUser { BlueAddr = 0xA0B0C0D0E0F1 });
                Assert.True(TestApp.WaitFor(() => { lock (list) return list.Count > 0; }));
                var dev = list.Last();
                // The kept ConnectedDevice renders as its target address, and the two
                // confirmations raised by Start make ReadyToConnect true.
                Assert.Equal("aa:bb:cc:dd:ee:ff", dev.ToString());
                Assert.True(WifiWraper.GetInstance().ReadyToConnect());
                s.Stop();
                // Stop disposes the device, leaving it Disconnected, and empties the list.
                Assert.Equal(WiFiDirectConnectionStatus.Disconnected, dev.WfdDevice.ConnectionStatus);
                Assert.Empty(list);
            }
            finally
            {
                EvritraBusiness.PhoneAsP2POwner = false;
                WifiWraper.GetInstance().RestUpdateConfirm();
            }
        }

        [Fact]
        public void CombineKeepsOrder()
        {
            // Combine puts the second array after the first: 6 + 2 bytes give 8 bytes, in order.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, BlueToothDevice.Combine(new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 7, 8 }));
        }
    }
}
