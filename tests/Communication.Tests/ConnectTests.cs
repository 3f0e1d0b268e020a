/*
 * xUnit tests that drive the program end to end. Each test either registers a Peer in the
 * BlueToothQueue singleton through Located or gets a connected end from TestApp, then issues a
 * command through Program.Run. It then talks to the program from the peer side over the simulated
 * links and checks the ShareEndUser state, the frames the peer reads and what TestApp records.
 * BlueToothQueue, BlueToothDevice, WifiWraper, TransManager and the static EvritraBusiness values
 * are shared by every test, so some tests put back what they changed before returning.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using wclBluetooth;
using Xunit;

namespace Communication.Tests
{
    public class ConnectTests
    {
        /// <summary>
        /// Starts the test app and registers the peer under its address cast to ulong, with
        /// peer.Address + 1 and 0 as the next two arguments, then returns the ShareEndUser looked
        /// up again by that same address.
        /// </summary>
        internal static ShareEndUser Located(Peer peer, EmEndType type = EmEndType.Pc)
        {
            TestApp.Start();
            BlueToothQueue.GetInstance().RegisterLocateClient(null, (ulong)peer.Address, peer.Address + 1, 0, peer.Name, "", type);
            return BlueToothQueue.GetInstance().Find((ulong)peer.Address);
        }

        /// <summary>
        /// The address is passed as twelve upper-case hex digits, zero padded: 0x1A2B3C becomes
        /// 0000001A2B3C.
        /// </summary>
        static void Run(string command, Peer peer)
        {
            Program.Run(new[] { command, peer.Address.ToString("X12") });
        }

        [Fact]
        public void ConnectConfirmsSaysHelloTakesTheInfoResponseAndSeesTheDisconnect()
        {
            using (var peer = new Peer("pc-b").ListenSpp())
            {
                var end = Located(peer);
                Run("connect", peer);
                peer.AcceptSpp();
                Assert.True(TestApp.HasStatus(end, EmUserUIState.ConnectConfirmation));
                Assert.Equal(EmConnState.BlueTooth_Connected, end.ConntionState);
                var hello = peer.ReadUntil((int)NDataType.B_WLB_GETINFO_REQUEST);
                Assert.Equal(EvritraBusiness.LocalWifiAddr, (string)hello["wifiserver"]);

                // Both frames go out in one Send, so the program has to split one chunk into two
                // messages; waiting for the after-info request shows that the second frame was not
                // dropped.
                peer.Send(Peer.TextFrame(new { type = 11, devicename = "PC B", wifiserver = "127.0.0.7:4000", aptype = 1, apaddr = "NetB", appwd = "pwB" })
                    .Concat(Peer.TextFrame(new { type = 3, uuid = "after-info", filename = "a.txt", count = 1 })).ToArray());
                Assert.NotNull(TestApp.Wait(TestApp.Requests, t => t.TransId == "after-info"));
                Assert.True(TestApp.WaitFor(() => end.UserName == "PC B"));
                Assert.Equal("127.0.0.7", CommunicationLayer.ConvertToRealAddr(end.WifiAddrUInt));
                Assert.Equal("NetB", end.ApAddr);

                // Disposing the peer closes the link from its side; the client must then report
                // disconnected and clear ClientSelf.
                peer.Dispose();
                Assert.True(TestApp.WaitFor(() => !end.BlueClient.IsConnected && end.BlueClient.ClientSelf == null));
            }
        }

        [Fact]
        public void ConnectFailuresSetTheStateAndTheErrorCode()
        {
            using (var peer = new Peer())
            {
                var end = Located(peer);
                Run("connect", peer);
                // This Peer never called ListenSpp, so the connect attempt reaches nothing and
                // must end with the TimeOut error code.
                Assert.True(TestApp.HasStatus(end, EmUserUIState.ConnectFailed));
                Assert.Equal(EmConnState.BlueTooth_ConnectFailed, end.ConntionState);
                Assert.Equal(EmBlueErrorCode.TimeOut, end.BlueErrorCode);
                Assert.True(end.LastActiveTime < DateTime.Now.AddSeconds(-5));

                // Client_OnConnect is private, so it is invoked by reflection with raw error
                // codes. The first code must give BrokenNeedRestart, and the second must leave an
                // end already in DisConnecting in that state.
                var onConnect = typeof(BlueToothDevice).GetMethod("Client_OnConnect", BindingFlags.NonPublic | BindingFlags.Instance);
                var client = new wclRfCommClient { Address = peer.Address };
                onConnect.Invoke(BlueToothDevice.GetInstance(), new object[] { client, 0x50041 });
                Assert.Equal(EmBlueErrorCode.BrokenNeedRestart, end.BlueErrorCode);
                end.ConntionState = EmConnState.DisConnecting;
                onConnect.Invoke(BlueToothDevice.GetInstance(), new object[] { client, 0x50035 });
                Assert.Equal(EmConnState.DisConnecting, end.ConntionState);
            }
        }

        [Fact]
        public void GetInfoRequestIsAnsweredWithThisPcsInfo()
        {
            using (var peer = new Peer())
            {
                var end = TestApp.Connected(peer);
                peer.SendText(new { type = 10, devicename = "Phone X", wifiserver = "127.0.0.9:7000", apaddr = "PhoneNet" });
                // A type 10 request must get a type 11 reply holding this PC's name, its loopback
                // file-server address, and the hotspot SSID and key. The request's own name and
                // access point are stored on the end.
                var reply = peer.ReadUntil(11);
                Assert.Equal(EvritraBusiness.GetDeviceName(), (string)reply["devicename"]);
                Assert.Equal("127.0.0.1:" + WifiWraper.GetInstance().FileServerPort, (string)reply["wifiserver"]);
                Assert.Equal(TestApp.HotspotSsid, (string)reply["apaddr"]);
                Assert.Equal(TestApp.HotspotKey, (string)reply["appwd"]);
                Assert.Equal("Phone X", end.UserName);
                Assert.Equal("PhoneNet", end.ApAddr);
            }
        }

        [Fact]
        public void NotifyWritesTheHotspotSsidToTheThirdServiceAndSurvivesTwoServices()
        {
            using (var peer = new Peer())
            using (var le = new Peer())
            {
                var end = Located(peer, EmEndType.Phone);
                end.ActiveAddress = le.Address;
                // The LE peer serves three services, and the SSID's UTF-8 bytes must be written to
                // FF01 under FFF0 as hex, compared ignoring case; an SSID of AB gives W FFF0 FF01
                // 4142.
                var writes = le.ServeGatt("1800", "1801", "FFF0");
                Run("notify", peer);
                Assert.True(TestApp.WaitFor(() => writes.Count > 0));
                Assert.Equal("W FFF0 FF01 " + BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(TestApp.HotspotSsid)).Replace("-", ""), writes[0], true);

                // With GattClient cleared and only two services served, notify must log an
                // IndexOutOfRangeException and write nothing.
                end.GattClient = null;
                writes = le.ServeGatt("1800", "1801");
                Run("notify", peer);
                Assert.True(TestApp.WaitFor(() => TestApp.Logged("IndexOutOfRangeException")));
                Assert.Empty(writes);
            }
        }

        [Fact]
        public void SettingsAreReadFromAppConfigAndAMissingKeyKeepsItsDefault()
        {
            var value = "default";
            // A missing key returns false and must leave the ref value as it was.
            Assert.False(EvritraBusiness.LocalConfigTryGet("fileport", ref value));
            Assert.Equal("default", value);
            Assert.Equal("test-pc", EvritraBusiness.GetDeviceName());
            Assert.Equal(EMApplicationMode.QuickPost, EvritraBusiness.AppModel);
            Assert.True(EvritraBusiness.IsStartBeacon);
        }

        [Fact]
        public void SettingsFromAPeerAreRaisedWithoutTheType()
        {
            using (var peer = new Peer())
            {
                TestApp.Connected(peer);
                // The settings reach TestApp.Settings as a map of the message fields, without the
                // type field.
                peer.SendText(new { type = 7, volume = "5", mode = "quiet" });
                var settings = TestApp.Wait(TestApp.Settings, s => s.ContainsKey("volume"));
                Assert.Equal("quiet", settings["mode"]);
                Assert.False(settings.ContainsKey("type"));
            }
        }

        [Fact]
        public void P2pAcceptConfirmsAndStartsWifiDirectTowardTheAddress()
        {
            using (var peer = new Peer())
            {
                var end = TestApp.Connected(peer);
                peer.SendText(new { type = 1, status = 1, p2pAddr = "aa:bb:cc:dd:ee:01", alive = true });
                Assert.True(TestApp.HasStatus(end, EmUserUIState.ConnectConfirmed));
                Assert.True(TestApp.WaitFor(() => WifiWraper.GetInstance().ReadyToConnect()));
                Assert.True(EvritraBusiness.PhoneAsP2POwner);
                Assert.True(TestApp.WaitFor(() => TransManager.Instance.lastTargetDevice == "aa:bb:cc:dd:ee:01"));
                Assert.True(TransManager.Instance.IsKeepP2PAlive());
                // PhoneAsP2POwner and the update-confirm state live in shared singletons, so they
                // are put back here for later tests.
                EvritraBusiness.PhoneAsP2POwner = false;
                WifiWraper.GetInstance().RestUpdateConfirm();
            }
        }

        [Fact]
        public void ScreenCopyHelloOpensTheCommandChannelWhichAnswersHeartbeatsAndReconnects()
        {
            // Port 0 lets the OS pick a free port, and the hello reply sends that port as cmdport.
            var phone = new TcpListener(IPAddress.Loopback, 0);
            phone.Start();
            using (var peer = new Peer().ListenSpp())
            {
                var end = Located(peer, EmEndType.Phone);
                TestApp.WithMode(EMApplicationMode.ScreenCopy, () =>
                {
                    Run("connect", peer);
                    peer.AcceptSpp();
                    // In screen-copy mode the first frame the peer reads must be type 0; the reply
                    // names the host and ports of the command channel.
                    Assert.Equal(0, (int)peer.ReadJson()["type"]);
                    peer.SendText(new { type = 1, host = "127.0.0.1", cmdport = ((IPEndPoint)phone.LocalEndpoint).Port, videoport = "5555" });
                    var channel = new Peer("cmd", peer.Address).Accept(phone);
                    Assert.True(TestApp.HasStatus(end, EmUserUIState.Connected));
                    Assert.Equal("5555", end.Equipment.SDLVideoPort);
                    // A type 999 frame on the command channel must come back with the same type.
                    channel.SendText(new { type = 999 });
                    Assert.Equal(999, (int)channel.ReadJson()["type"]);
                    channel.Dispose();
                    // After the channel is closed, the program must connect to the phone port
                    // again; that second connection is disposed at once and the channel is then
                    // closed.
                    new Peer("cmd", peer.Address).Accept(phone).Dispose();
                    WifiWraper.GetInstance().CommandChnlDisConnect(end);
                });
            }
            phone.Stop();
        }
    }
}
