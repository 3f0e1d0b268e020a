/*
 * Tests the app's SPP server side of a link. The handshake name becomes the end's UserName, and a
 * type 2 frame is stored as a thumbnail file that becomes the ICO of the next transfer request. A
 * closed socket is noticed as a lost connection. Frames are cut out of the byte stream whole and
 * in order, however TCP joins or splits the packets.
 */
using System.IO;
using System.Linq;
using Communication.BlueTooth;
using Xunit;

namespace Communication.Tests
{
    public class SppServerTests
    {
        [Fact]
        public void PeerConnectsItsFileFrameBecomesTheNextRequestsIconAndItsDisconnectIsSeen()
        {
            using (var peer = new Peer("phone-a"))
            {
                var end = TestApp.Connected(peer);
                Assert.Equal("phone-a", end.UserName);
                // The thumbnail path is read before sending, so the wait can tell when the new
                // frame has been stored.
                var before = BlueToothDevice.GetInstance().lastThumbfile;
                peer.Send(Peer.Frame(2, new byte[] { 1, 2, 3 }));
                Assert.True(TestApp.WaitFor(() => BlueToothDevice.GetInstance().lastThumbfile != before));
                peer.SendText(new { type = 3, uuid = "spp-icon", filename = "a.txt", filesize = 3, count = 1 });
                var request = TestApp.Wait(TestApp.Requests, t => t.TransId == "spp-icon");
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(request.Package.ICO));
                // The request must carry the very ShareEndUser instance that the connect produced.
                Assert.Same(end, request.EndUser);

                // Closing the socket early is the only signal the app gets; nothing is sent before
                // it.
                peer.Dispose();
                Assert.True(TestApp.WaitFor(() => !end.BlueClient.IsConnected));
            }
        }

        [Fact]
        public void FramesJoinedInOnePacketAndSplitOverThreeArriveWholeInOrder()
        {
            using (var peer = new Peer())
            {
                TestApp.Connected(peer);
                // A 3000-byte payload gives a 3005-byte frame, because each frame has a 5-byte
                // header.
                var thumb = Peer.Frame(2, new byte[3000]);
                // A thumbnail frame and two text frames go out in a single write.
                peer.Send(thumb.Concat(Peer.TextFrame(new { type = 3, uuid = "join-1", filename = "1.txt", count = 1 }))
                    .Concat(Peer.TextFrame(new { type = 3, uuid = "join-2", filename = "2.txt", count = 1 })).ToArray());
                var split = Peer.TextFrame(new { type = 3, uuid = "join-3", filename = "3.txt", count = 1 });
                // The first 3 bytes cut the 5-byte header inside its length field: the type byte
                // and two length bytes arrive with the thumbnail, the rest 100 ms later.
                peer.Send(thumb.Concat(split.Take(3)).ToArray());
                System.Threading.Thread.Sleep(100);
                // Bytes 3 to 12 finish the header and start the JSON; the sleeps make separate
                // reads likely.
                peer.Send(split.Skip(3).Take(10).ToArray());
                System.Threading.Thread.Sleep(100);
                peer.Send(split.Skip(13).ToArray());
                Assert.NotNull(TestApp.Wait(TestApp.Requests, t => t.TransId == "join-3"));
                var ids = TestApp.Requests.Select(t => t.TransId).Where(id => id.StartsWith("join-")).ToList();
                // Order must follow the stream: both joined frames come before the split one.
                Assert.Equal(new[] { "join-1", "join-2", "join-3" }, ids);
            }
        }
    }
}
