/*
 * Checks how a link ends: the user's "disconnect" command on a linked or still-connecting end, and
 * disconnect texts the peer sends with different statuses. Each disconnect runs inside
 * TestApp.StopsWifi, because it ends with the file server being stopped and started again. The
 * last block checks that a new peer still gets a working file server port afterwards.
 */
using System.Net.Sockets;
using Communication.Model;
using Xunit;

namespace Communication.Tests
{
    public class DisconnectTests
    {
        /// <summary>
        /// Drives the program as its command line would, with the address as 12 upper-case hex
        /// digits; an address of 0x00A0B0C0D001 is passed as "00A0B0C0D001".
        /// </summary>
        static void Run(string command, Peer peer)
        {
            Program.Run(new[] { command, peer.Address.ToString("X12") });
        }

        [Fact]
        public void UserDisconnectSaysOverThenClosesTheLink()
        {
            // The peer listens on its port first, so the app's outgoing SPP connection has
            // something to reach.
            using (var peer = new Peer().ListenSpp())
            {
                var end = ConnectTests.Located(peer);
                Run("connect", peer);
                // Reads the app's handshake off the stream, so the later ReadUntil starts at the
                // first frame.
                peer.AcceptSpp();
                Assert.True(TestApp.WaitFor(() => end.ConntionState == EmConnState.BlueTooth_Connected));
                TestApp.StopsWifi(() =>
                {
                    Run("disconnect", peer);
                    // ReadUntil skips other frames until a text of type 2 arrives; its status must
                    // be 3.
                    Assert.Equal(3, (int)peer.ReadUntil(2)["status"]);
                    Assert.True(peer.WaitClosed());
                });
                // After the link is closed, the end stays in DisConnecting rather than going back
                // to None.
                Assert.Equal(EmConnState.DisConnecting, end.ConntionState);
            }
        }

        [Fact]
        public void DisconnectWhileConnectingCancels()
        {
            using (var peer = new Peer())
            {
                var end = TestApp.Connected(peer);
                // Puts an already linked end into the connecting state, so the disconnect takes
                // the cancel path.
                end.ConntionState = EmConnState.BlueTooth_Connecting;
                TestApp.StopsWifi(() =>
                {
                    Run("disconnect", peer);
                    // Only checks that a type 2 text is sent before the close; its content is not
                    // checked.
                    peer.ReadUntil(2);
                    Assert.True(peer.WaitClosed());
                });
                Assert.Equal(EmUserUIState.ConnectCancelByMySelf, end.UserState);
            }
        }

        [Fact]
        public void PeerDisconnectRequestsCloseTheLink()
        {
            using (var phone = new Peer())
            using (var pc = new Peer())
            {
                var end = TestApp.Connected(phone);
                end.ConntionState = EmConnState.Wifi_Connected;
                TestApp.StopsWifi(() =>
                {
                    // A type 2 text with status 2 from the peer closes the link and resets the
                    // end's state to None.
                    phone.SendText(new { type = 2, status = 2 });
                    Assert.True(phone.WaitClosed());
                });
                Assert.Equal(EmConnState.None, end.ConntionState);

                var other = TestApp.Connected(pc);
                TestApp.StopsWifi(() =>
                {
                    // With status 3 the app reports DisConnectRemote for that end through
                    // OnConnectStatusChanged.
                    pc.SendText(new { type = 2, status = 3 });
                    Assert.True(TestApp.HasStatus(other, EmUserUIState.DisConnectRemote));
                    Assert.True(pc.WaitClosed());
                });
            }
            // TcpClient's constructor throws if nothing listens on the port taken from
            // "wifiserver", so this fails unless the restarted server accepts connections.
            using (var next = new Peer())
            {
                TestApp.Connected(next);
                next.SendText(new { type = 10, devicename = "Phone N" });
                // The port is the part after the colon of the "host:port" text.
                var port = int.Parse(((string)next.ReadUntil(11)["wifiserver"]).Split(':')[1]);
                new TcpClient("127.0.0.1", port).Close();
            }
        }
    }
}
