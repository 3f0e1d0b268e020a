/*
 * Tests file transfers between the app and a fake peer over two links. SPP text frames carry
 * offers (type 3), the app's answers (type 6), send requests (type 5), responses (type 4) and
 * Bluetooth blocks (types 12 and 13). The file channel carries "file" heads, data frames and
 * "result" texts. For incoming files, the peer offers, Program.Run accepts, rejects or cancels,
 * and the peer uploads. For outgoing files, Program.Run "send" issues the request, the peer
 * replies and reads the upload. The checks cover final states, removal from TransManager.Queue,
 * saved paths, MD5 reuse, multi-file packages, joining a PC's access point and block transfer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Communication.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// One shared Random is enough, since tests in the assembly never run in parallel.
        /// </summary>
        static readonly Random _random = new Random();

        static byte[] Bytes(int count)
        {
            var data = new byte[count];
            _random.NextBytes(data);
            return data;
        }

        /// <summary>
        /// Lower-case hex with the dashes removed, 32 characters, the form the md5 field carries.
        /// </summary>
        static string Md5(byte[] data)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static string TempFile(string name, byte[] data)
        {
            // Each file gets its own GUID folder, so the same name can be sent many times and the
            // request still carries exactly that file name.
            var folder = Path.Combine(TestApp.Folder, "send", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), data);
            return Path.Combine(folder, name);
        }

        static ShareEndUser Connected(Peer peer)
        {
            var end = TestApp.Connected(peer);
            // Clears transfers left by earlier tests, so Queue.Find only sees this test's
            // transfers.
            TransManager.Queue.ClearAll();
            return end;
        }

        static Peer FileChannel(Peer peer)
        {
            var files = peer.FileChannel();
            // Waits until the file server has registered the channel under the address sent in the
            // hello.
            Assert.True(TestApp.WaitFor(() => CNettyFileServer.GetInstance().GetClientChannel((ulong)peer.Address) != null));
            return files;
        }

        static TransferInfo Offer(Peer peer, string uuid, string name, byte[] data, int count = 1, int action = 0)
        {
            // Offers the file with its size and MD5, then returns the request the app raised for
            // that uuid, or null after 5 s.
            peer.SendText(new { type = 3, uuid, filename = name, filesize = data.Length, count, action, md5 = Md5(data) });
            return TestApp.Wait(TestApp.Requests, t => t.TransId == uuid);
        }

        static int Answer(Peer peer, string command, string uuid)
        {
            // Runs accept, reject or cancel for the uuid, then reads the next type 6 text. It
            // checks the uuid and returns the status.
            Program.Run(new[] { command, uuid });
            var answer = peer.ReadUntil(6);
            Assert.Equal(uuid, (string)answer["uuid"]);
            return (int)answer["status"];
        }

        static JObject Send(Peer peer, params string[] files)
        {
            // The command line is "send", the address, then each file path; the result is the
            // app's type 5 request text.
            Program.Run(new[] { "send", peer.Address.ToString("X12") }.Concat(files).ToArray());
            return peer.ReadUntil(5);
        }

        /// <summary>
        /// Reads the "file" head for that uuid and index, then joins data frames until at least
        /// "size" bytes have arrived; 100000 bytes may come in several frames.
        /// </summary>
        static byte[] Upload(Peer files, string uuid, int index)
        {
            var head = files.ReadUntil("file");
            Assert.Equal(uuid, (string)head["uuid"]);
            Assert.Equal(index, (int)head["index"]);
            var data = new byte[0];
            while (data.Length < (long)head["size"])
            {
                data = data.Concat(files.ReadFrame().Value).ToArray();
            }
            return data;
        }

        static void Upload(Peer files, string uuid, string name, byte[] data, int index = 0, int total = 1)
        {
            files.SendText(new { cmd = "file", uuid, filename = name, index, total, size = data.Length });
            // Always two frames: 70000 bytes go as 40000 then 30000. Data of 40000 bytes or less
            // makes the second frame an empty one with only its 5-byte header.
            files.Send(Peer.Frame(2, data.Take(40000).ToArray()));
            files.Send(Peer.Frame(2, data.Skip(40000).ToArray()));
            // The upload counts as stored only when the app replies with a "result" of 0.
            Assert.Equal(0, (int)files.ReadUntil("result")["result"]);
        }

        [Fact]
        public void ReceivedFileIsUploadedRenamedFinishedOpenedAndThenServedFromTheCopy()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                using (var files = FileChannel(peer))
                {
                    var data = Bytes(70000);
                    var trans = Offer(peer, "recv-1", "recv.bin", data, 1, 1);
                    // A file not yet in the save folder gets status 1, which leads to the upload.
                    Assert.Equal(1, Answer(peer, "accept", "recv-1"));
                    Upload(files, "recv-1", "recv.bin", data);
                    var path = Path.Combine(EvritraBusiness.StorePath, "recv.bin");
                    Assert.True(TestApp.WaitFor(() => trans.TranState == EmTransState.Finish));
                    Assert.Equal(path, ((PacketFile)trans.Package).FileFullPath);
                    Assert.Equal(data, File.ReadAllBytes(path));
                    // The upload is written to a ".temp" file and renamed; no temp file may
                    // remain.
                    Assert.False(File.Exists(path + ".temp"));
                    Assert.Equal(100, trans.Progress);
                    // A finished transfer is removed from the queue.
                    Assert.Null(TransManager.Queue.Find("recv-1"));
                    // The app logs that it opens the finished document at that exact path.
                    Assert.True(TestApp.WaitFor(() => TestApp.Logged("打开文档 " + path)));

                    // Same name and same data again: status 3, finished at once with the earlier
                    // path and no upload.
                    var again = Offer(peer, "recv-2", "recv.bin", data);
                    Assert.Equal(3, Answer(peer, "accept", "recv-2"));
                    Assert.Equal(EmTransState.Finish, again.TranState);
                    Assert.Equal(path, ((PacketFile)again.Package).FileFullPath);
                }
            }
        }

        [Fact]
        public void Md5CacheRefusesAChangedFileAndANameOutsideTheSaveFolder()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                var data = Bytes(100);
                // The file is written straight into the save folder, so its MD5 matches the offer.
                var path = Path.Combine(EvritraBusiness.GetLocalStorePath(), "cached.bin");
                File.WriteAllBytes(path, data);
                Offer(peer, "md5-1", "cached.bin", data);
                Assert.Equal(3, Answer(peer, "accept", "md5-1"));
                // Changing the content on disk breaks the MD5 match, so the app asks for the
                // upload again with status 1.
                File.WriteAllBytes(path, Bytes(100));
                Offer(peer, "md5-2", "cached.bin", data);
                Assert.Equal(1, Answer(peer, "accept", "md5-2"));
                // A matching file outside the save folder, reached through "..", must not be
                // reused, so the status is again 1.
                File.WriteAllBytes(Path.Combine(EvritraBusiness.StorePath, "..", "outside.bin"), data);
                Offer(peer, "md5-3", "../outside.bin", data);
                Assert.Equal(1, Answer(peer, "accept", "md5-3"));
            }
        }

        [Fact]
        public void MultiFileReceiveFinishesOnTheLastIndexOnly()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                using (var files = FileChannel(peer))
                {
                    // count 2 makes a multi-file transfer under one uuid.
                    var trans = Offer(peer, "multi-1", "first.txt", Bytes(10), 2);
                    Assert.Equal(1, Answer(peer, "accept", "multi-1"));
                    Upload(files, "multi-1", "first.txt", Bytes(10), 0, 2);
                    // After index 0 of 2 the transfer is still Transmitting and still queued.
                    Assert.Equal(EmTransState.Transmitting, trans.TranState);
                    Assert.NotNull(TransManager.Queue.Find("multi-1"));
                    Upload(files, "multi-1", "second.txt", Bytes(10), 1, 2);
                    Assert.True(TestApp.WaitFor(() => trans.TranState == EmTransState.Finish));
                    // The package is a PacketMultiFile, with inner files in index order.
                    Assert.Equal(new[] { "first.txt", "second.txt" }, ((PacketMultiFile)trans.Package).InnerFiles.Select(f => Path.GetFileName(f.FileFullPath)));
                }
            }
        }

        [Fact]
        public void SendUploadsWithProgressFinishesOnTheResultThenSendsTheNextWithBothFiles()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                using (var files = FileChannel(peer))
                {
                    var a = Bytes(100000);
                    var requestA = Send(peer, TempFile("a.bin", a));
                    Assert.Equal("a.bin", (string)requestA["filename"]);
                    Assert.Equal(100000, (long)requestA["filesize"]);
                    Assert.Equal(Md5(a), (string)requestA["md5"]);
                    var b = Bytes(10);
                    var c = Bytes(20);
                    var requestB = Send(peer, TempFile("b.txt", b), TempFile("c.txt", c));
                    Assert.Equal(2, (int)requestB["count"]);
                    string uuidA = (string)requestA["uuid"], uuidB = (string)requestB["uuid"];
                    var transA = TransManager.Queue.Find(uuidA);
                    // Both sends are accepted before any upload; B's files appear only after A's
                    // result text.
                    peer.SendText(new { type = 4, uuid = uuidA, status = 1 });
                    peer.SendText(new { type = 4, uuid = uuidB, status = 1 });
                    Assert.Equal(a, Upload(files, uuidA, 0));
                    // Progress reaches 100 from the upload alone, before any result text.
                    Assert.True(TestApp.WaitFor(() => transA.Progress == 100));
                    // The result 0 for A finishes it and lets B start; B's two files come as
                    // indexes 0 and 1 of the same uuid.
                    files.SendText(new { cmd = "result", uuid = uuidA, index = 0, total = 1, result = 0 });
                    Assert.Equal(b, Upload(files, uuidB, 0));
                    Assert.Equal(EmTransState.Finish, transA.TranState);
                    Assert.Equal(c, Upload(files, uuidB, 1));
                }
            }
        }

        [Fact]
        public void RequestAndResponseStatusesEndTheTransfer()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                // Response status 2 makes the transfer Refuse and removes it; status 3 raises
                // RevicedTransCancel.
                var rejected = (string)Send(peer, TempFile("r.txt", Bytes(5)))["uuid"];
                var transR = TransManager.Queue.Find(rejected);
                peer.SendText(new { type = 4, uuid = rejected, status = 2 });
                var cancelled = (string)Send(peer, TempFile("c.txt", Bytes(5)))["uuid"];
                peer.SendText(new { type = 4, uuid = cancelled, status = 3 });
                Assert.NotNull(TestApp.Wait(TestApp.Cancels, t => t.TransId == cancelled));
                Assert.Equal(EmTransState.Refuse, transR.TranState);
                Assert.Null(TransManager.Queue.Find(rejected));

                var mine = (string)Send(peer, TempFile("m.txt", Bytes(5)))["uuid"];
                // Cancelling one's own send gives a type 6 text with status 3 to the peer.
                Assert.Equal(3, Answer(peer, "cancel", mine));
                Offer(peer, "reject-1", "no.txt", Bytes(5));
                // Rejecting an incoming offer answers status 2 and removes it from the queue.
                Assert.Equal(2, Answer(peer, "reject", "reject-1"));
                Assert.Null(TransManager.Queue.Find("reject-1"));
            }
        }

        [Fact]
        public void FailedSendsEndTheTransfer()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                using (var files = FileChannel(peer))
                {
                    var path = TempFile("gone.txt", Bytes(5));
                    var gone = (string)Send(peer, path)["uuid"];
                    // The file disappears between the request and the acceptance, so the app sends
                    // a cancel text with status 3 instead of uploading.
                    File.Delete(path);
                    peer.SendText(new { type = 4, uuid = gone, status = 1 });
                    var cancel = peer.ReadUntil(6);
                    Assert.Equal(gone, (string)cancel["uuid"]);
                    Assert.Equal(3, (int)cancel["status"]);

                    // Result 1 ends the transfer as Other and result 2 as FileError; both remove
                    // it from the queue.
                    foreach (var result in new[] { 1, 2 })
                    {
                        var uuid = (string)Send(peer, TempFile("f.txt", Bytes(5)))["uuid"];
                        var trans = TransManager.Queue.Find(uuid);
                        peer.SendText(new { type = 4, uuid, status = 1 });
                        Upload(files, uuid, 0);
                        files.SendText(new { cmd = "result", uuid, index = 0, total = 1, result });
                        Assert.True(TestApp.WaitFor(() => trans.TranState == (result == 1 ? EmTransState.Other : EmTransState.FileError)));
                        Assert.Null(TransManager.Queue.Find(uuid));
                    }
                }
            }
        }

        [Fact]
        public void SendToAPcEndJoinsItsAccessPoint()
        {
            using (var peer = new Peer())
            {
                var end = Connected(peer);
                // Marks the end as a PC with access-point details, so an accepted send makes the
                // app join "PcNet".
                end.EndType = EmEndType.Pc;
                end.ApAddr = "PcNet";
                end.ApPassword = "pcpass12";
                end.WifiDirectAddr = "127.0.0.1:" + peer.Port;
                // Counts the access-point join log lines before the first send.
                var joins = TestApp.Count("开始连接到远程Ap");
                var uuid = (string)Send(peer, TempFile("p.txt", Bytes(5)))["uuid"];
                peer.SendText(new { type = 4, uuid, status = 1 });
                Assert.True(TestApp.WaitFor(() => WifiWraper.GetCurrConnSSID() != null && WifiWraper.GetCurrConnSSID().SSID == "PcNet"));
                TransManager.Queue.ClearAll();

                // The second send happens while already on PcNet: a new connection-state log line
                // must appear, and the join count may grow by only one over both sends.
                var states = TestApp.Count("连接状态: True");
                uuid = (string)Send(peer, TempFile("q.txt", Bytes(5)))["uuid"];
                peer.SendText(new { type = 4, uuid, status = 1 });
                Assert.True(TestApp.WaitFor(() => TestApp.Count("连接状态: True") > states));
                Assert.Equal(joins + 1, TestApp.Count("开始连接到远程Ap"));
                TransManager.Queue.ClearAll();
            }
        }

        [Fact]
        public void BluetoothBlocksAreSentOnRequestAndWrittenOnResponse()
        {
            using (var peer = new Peer())
            {
                Connected(peer);
                var data = Bytes(5000);
                var uuid = (string)Send(peer, TempFile("blk.bin", data))["uuid"];
                var blocks = new byte[0];
                // Requests blocks 0 and 1 in turn; filecount says 5000 bytes make 2 blocks, and
                // the joined Base64 data must equal the file.
                for (int i = 0; i < 2; i++)
                {
                    peer.SendText(new { type = 12, uuid, fileindex = i });
                    var block = peer.ReadUntil(13);
                    Assert.Equal(2, (int)block["filecount"]);
                    blocks = blocks.Concat(Convert.FromBase64String((string)block["filedata"])).ToArray();
                }
                Assert.Equal(data, blocks);
                // After the last block is sent the transfer leaves the queue.
                Assert.True(TestApp.WaitFor(() => TransManager.Queue.Find(uuid) == null));

                Offer(peer, "blk-in", "blocks.bin", data);
                // Incoming blocks: after block 0 the app asks for index 1 with a type 12 text.
                // After block 1 the whole file is written to StorePath/blocks.bin.
                peer.SendText(new { type = 13, uuid = "blk-in", filename = "blocks.bin", fileindex = 0, filecount = 2, filedata = Convert.ToBase64String(data.Take(3000).ToArray()) });
                Assert.Equal(1, (int)peer.ReadUntil(12)["fileindex"]);
                peer.SendText(new { type = 13, uuid = "blk-in", filename = "blocks.bin", fileindex = 1, filecount = 2, filedata = Convert.ToBase64String(data.Skip(3000).ToArray()) });
                Assert.True(TestApp.WaitFor(() => TransManager.Queue.Find("blk-in") == null));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(EvritraBusiness.StorePath, "blocks.bin")));
            }
        }
    }
}
