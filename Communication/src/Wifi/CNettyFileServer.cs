/*
 * Runs the TCP server phones connect to for files and commands, on DotNetty event loops shared by
 * one process-wide instance. StartFileServer binds a listener that gives every accepted socket its
 * own CNettyFileChannel, and tracks them all so StopServer can close them. A channel is found by
 * Bluetooth address only after its "hello". A "file" command opens a .temp file that File frames
 * fill up to the announced size, after which a "result" is sent back; SendFile sends the other
 * way. Progress, results and channel changes go out through events carrying the peer's address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Communication.Common;
using Communication.Message;
using DotNetty.Buffers;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Groups;
using DotNetty.Transport.Channels.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.Wifi
{
    /// <summary>
    /// TCP file server the phones connect to. A connection says hello with its Bluetooth address,
    /// then Text frames (JSON commands) and File frames (file bytes) go both ways.
    /// </summary>
    public class CNettyFileServer
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly CNettyFileServer _instance = new CNettyFileServer();
        /// <summary>
        /// One loop thread accepts connections; the worker group serves the accepted channels.
        /// </summary>
        private static readonly MultithreadEventLoopGroup _bossGroup = new MultithreadEventLoopGroup(1);
        private static readonly MultithreadEventLoopGroup _workerGroup = new MultithreadEventLoopGroup();

        private readonly ConcurrentDictionary<ulong, CNettyFileChannel> _clients = new ConcurrentDictionary<ulong, CNettyFileChannel>();
        private readonly object _lock = new object();
        private IChannel _serverChannel;
        private IChannelGroup _allChannels;

        public event Action<ulong, string, string> OnTransRequest;
        public event Action<ulong, int, string> OnChannelChange;
        public event Action<ulong, string, string, long, long, int, int> OnProcessChange;
        public event Action<ulong, string, long, long, int, int> OnClientSendProcessChange;
        public event Action<ulong, string, int, int, long> OnClientSendProcessResult;
        public event Action<ulong, int, string, int, int> OnResult;
        public event Action<int> OnPort;

        /// <summary>
        /// Each shutdown gets no quiet period and no timeout, and the wait for both is capped at
        /// 1000 ms.
        /// </summary>
        static CNettyFileServer()
        {
            // Under Mono an event loop thread still running at exit makes the process fail.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Task.WaitAll(new[]
            {
                _bossGroup.ShutdownGracefullyAsync(TimeSpan.Zero, TimeSpan.Zero),
                _workerGroup.ShutdownGracefullyAsync(TimeSpan.Zero, TimeSpan.Zero),
            }, 1000);
        }

        public static CNettyFileServer GetInstance() => _instance;

        // Binds EvritraBusiness.FilePort (0 = any free port) and raises OnPort with the bound port.
        public void StartFileServer()
        {
            lock (_lock)
            {
                // A second call while running does nothing.
                if (_serverChannel != null)
                {
                    return;
                }
                // Children are added to this group as they are accepted, so StopServer can close
                // them all at once.
                var group = new DefaultChannelGroup(_workerGroup.GetNext());
                var bootstrap = new ServerBootstrap()
                    .Group(_bossGroup, _workerGroup)
                    .ChannelFactory(() => new TcpServerSocketChannel(AddressFamily.InterNetwork))
                    .ChildOption(ChannelOption.TcpNodelay, true)
                    .ChildHandler(new ActionChannelInitializer<ISocketChannel>(ch =>
                    {
                        group.Add(ch);
                        ch.Pipeline.AddLast(new CNettyFileChannel(this, ch));
                    }));
                try
                {
                    // Blocks until the bind ends. On failure the error is logged and rethrown with
                    // _serverChannel still null, so a later call can try again.
                    _serverChannel = bootstrap.BindAsync(new IPEndPoint(IPAddress.Any, EvritraBusiness.FilePort)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "file server bind failed on port " + EvritraBusiness.FilePort);
                    throw;
                }
                _allChannels = group;
                // The port is read back from the bound socket, so when FilePort is 0 the port the
                // system chose is reported.
                int port = ((IPEndPoint)_serverChannel.LocalAddress).Port;
                _logger.Info("file server started on port " + port);
                // OnPort runs inside the lock, on the calling thread.
                OnPort?.Invoke(port);
            }
        }

        // Closes the listener and every client channel. Safe when not started.
        public void StopServer()
        {
            lock (_lock)
            {
                if (_serverChannel == null)
                {
                    return;
                }
                // Only the listener's close is waited for (it frees the port); client channels
                // close on the worker loops, which may be the calling thread.
                _serverChannel.CloseAsync().Wait(2000);
                _allChannels.CloseAsync();
                // Clearing both fields lets StartFileServer bind again.
                _serverChannel = null;
                _allChannels = null;
                _logger.Info("file server stopped");
            }
        }

        // The channel of the peer that said hello with this Bluetooth address, or null.
        public CNettyFileChannel GetClientChannel(ulong blueaddr)
        {
            CNettyFileChannel channel;
            // Null until a channel has said hello with that address; a later hello with the same
            // address replaces the entry.
            return _clients.TryGetValue(blueaddr, out channel) ? channel : null;
        }

        // One accepted connection. Its handler methods run on the channel's event loop.
        public class CNettyFileChannel : ChannelHandlerAdapter
        {
            private readonly CNettyFileServer _server;
            private readonly IChannel _channel;
            /// <summary>
            /// Valid only once _hello is set.
            /// </summary>
            private ulong _addr;
            private bool _hello;
            private string _remote;

            // The file being received. _file is null when none is open or it failed; the rest of
            // a failed file's frames are counted and dropped while _receiving.
            private bool _receiving;
            private FileStream _file;
            private string _uuid;
            private string _fileName;
            private int _index;
            private int _total;
            private long _size;
            private long _received;

            internal CNettyFileChannel(CNettyFileServer server, IChannel channel)
            {
                _server = server;
                _channel = channel;
                // Kept from the start, so logs can still name the peer after the channel closes.
                _remote = channel.RemoteAddress?.ToString();
            }

            /// <summary>
            /// The write is started and not waited for.
            /// </summary>
            public void SendText(string text) => Write(MessageEncoder.SerializeText(text));

            public Task CloseAsync() => _channel.CloseAsync();

            private Task Write(byte[] frame) => _channel.WriteAndFlushAsync(Unpooled.WrappedBuffer(frame));

            // Sends the file from offset. 0 = all written, 1 = the channel failed, 2 = file error.
            public async Task<int> SendFile(string uuid, string path, int index, int total, long offset)
            {
                FileStream fs;
                try
                {
                    fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "can not read " + path);
                    return 2;
                }
                using (fs)
                {
                    long length = fs.Length;
                    // sent counts from offset, so progress events report bytes of the whole file.
                    // Resuming a 100000-byte file at 40000 announces a size of 60000 but reports
                    // sent from 40000 up to 100000.
                    long sent = offset;
                    // failure holds the code to return if an exception hits: 2 while reading the
                    // file, and 1 otherwise, which covers the head and every frame write.
                    int failure = 1;
                    _logger.Info(string.Format("send file start {0} {1} [{2}/{3}] {4} bytes", uuid, path, index, total, length - offset));
                    try
                    {
                        var head = new JObject { ["cmd"] = "file", ["uuid"] = uuid, ["filename"] = Path.GetFileName(path), ["index"] = index, ["total"] = total, ["size"] = length - offset };
                        await Write(MessageEncoder.SerializeText(head.ToString(Formatting.None)));
                        fs.Seek(offset, SeekOrigin.Begin);
                        // Each File frame, header included, stays within 64 KiB, so at most 65536
                        // − HeaderLength file bytes go into one frame.
                        var buffer = new byte[64 * 1024 - MessageEncoder.HeaderLength]; // whole frames of at most 64 KiB
                        while (sent < length)
                        {
                            failure = 2;
                            int count = fs.Read(buffer, 0, buffer.Length);
                            if (count <= 0)
                            {
                                throw new EndOfStreamException("file shrank while sending");
                            }
                            failure = 1;
                            // Awaiting each write means the next read starts only after the frame
                            // was flushed, so this method keeps at most one frame in flight.
                            await Write(MessageEncoder.Serialize(EmNettyMsgType.File, buffer, count));
                            sent += count;
                            _server.OnClientSendProcessChange?.Invoke(_addr, uuid, length, sent, index, total);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, string.Format("send file failed {0} {1} at {2}", uuid, path, sent));
                        return failure;
                    }
                    _logger.Info(string.Format("send file end {0} {1}", uuid, path));
                    return 0;
                }
            }

            public override void ChannelRead(IChannelHandlerContext context, object message)
            {
                var buf = (IByteBuffer)message;
                var data = new byte[buf.ReadableBytes];
                buf.ReadBytes(data);
                // The buffer is released here and not passed down the pipeline, so this handler
                // owns it.
                buf.Release();
                // There is one decoder per channel; it is fed every read and reset when the
                // channel closes, and PopData yields each complete frame.
                var decoder = MessageDecoder.GetInstance(_channel);
                decoder.DecodeData(data);
                MessageData frame;
                while ((frame = decoder.PopData()) != null)
                {
                    try
                    {
                        if (frame.Type == EmNettyMsgType.Text)
                        {
                            OnText(frame.GetText());
                        }
                        else if (frame.Type == EmNettyMsgType.File)
                        {
                            OnFileData(frame.Data);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "file channel frame failed " + _remote);
                    }
                }
            }

            public override void ChannelInactive(IChannelHandlerContext context)
            {
                MessageDecoder.GetInstance(_channel).Reset();
                _file?.Dispose(); // a file that never got whole stays as it is
                _file = null;
                if (_hello)
                {
                    ((ICollection<KeyValuePair<ulong, CNettyFileChannel>>)_server._clients).Remove(new KeyValuePair<ulong, CNettyFileChannel>(_addr, this));
                    _logger.Info(string.Format("file channel closed {0:X} {1}", _addr, _remote));
                    // 0 reports a closed channel, as 1 reports a hello.
                    _server.OnChannelChange?.Invoke(_addr, 0, _remote);
                }
                base.ChannelInactive(context);
            }

            public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
            {
                _logger.Error(exception, "file channel error " + _remote);
                // Closing leads to ChannelInactive, which does the cleanup.
                context.CloseAsync();
            }

            private void OnText(string text)
            {
                var job = JObject.Parse(text);
                var cmd = (string)job["cmd"];
                if (cmd == "hello")
                {
                    // The address may contain colons: "AA:BB:CC:DD:EE:FF" becomes 0xAABBCCDDEEFF.
                    // A missing or non-hex address throws, and ChannelRead logs it.
                    _addr = ulong.Parse(((string)job["blueaddr"]).Replace(":", ""), NumberStyles.HexNumber);
                    _hello = true;
                    // Overwrites any channel that said hello with the same address before.
                    _server._clients[_addr] = this;
                    _logger.Info(string.Format("hello from {0:X} {1}", _addr, _remote));
                    _server.OnChannelChange?.Invoke(_addr, 1, _remote);
                }
                else if (cmd == "file")
                {
                    StartReceive((string)job["uuid"], (string)job["filename"], (int)job["index"], (int)job["total"], (long)job["size"]);
                }
                else if (cmd == "result")
                {
                    // Forwarded without checks; a missing field throws and is logged by
                    // ChannelRead.
                    _server.OnClientSendProcessResult?.Invoke(_addr, (string)job["uuid"], (int)job["index"], (int)job["total"], (long)job["result"]);
                }
                else
                {
                    _logger.Warn("unknown command " + text);
                }
            }

            private void StartReceive(string uuid, string fileName, int index, int total, long size)
            {
                _file?.Dispose(); // a previous file that never got whole
                _file = null;
                _uuid = uuid;
                _fileName = fileName;
                _index = index;
                _total = total;
                _size = size;
                _received = 0;
                // A zero or negative size means no data frames are expected.
                _receiving = size > 0;
                var trans = TransManager.Queue.Find(uuid);
                // Saves to the transfer's SavePath when the id is registered with one, else to the
                // default store path; the temp path is recorded on the transfer.
                var folder = trans != null && !string.IsNullOrEmpty(trans.SavePath) ? trans.SavePath : EvritraBusiness.GetLocalStorePath();
                try
                {
                    var path = EvritraBusiness.GetLocalStorePath(folder, fileName) + ".temp";
                    if (trans != null)
                    {
                        trans.TempSaveFile = path;
                    }
                    _file = new FileStream(path, FileMode.Create, FileAccess.Write);
                    _logger.Info(string.Format("receive file start {0} {1} [{2}/{3}] {4} bytes -> {5}", uuid, fileName, index, total, size, path));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "can not create file for " + fileName);
                }
                // Raised whether or not the file could be created, and before any EndReceive
                // below.
                _server.OnTransRequest?.Invoke(_addr, uuid, fileName);
                if (_file == null)
                {
                    // _receiving stays true, so the announced bytes that follow are counted and
                    // dropped rather than taken as stray data.
                    EndReceive(2);
                }
                else if (size <= 0)
                {
                    // An empty file is created and finished at once with result 0.
                    EndReceive(0);
                }
            }

            private void OnFileData(byte[] data)
            {
                if (!_receiving)
                {
                    _logger.Warn("file data without a file command, dropped " + data.Length);
                    return;
                }
                _received += data.Length;
                // Completion is decided by count: for a size of 100000, frames of 65000 and 35000
                // bytes end the file on the second frame.
                bool last = _received >= _size;
                _receiving = !last;
                if (_file == null)
                {
                    // A failed file's frames only advance the count.
                    return;
                }
                try
                {
                    _file.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "can not write " + _fileName);
                    // After a write error _file is null, so the rest of the frames are dropped, as
                    // for a file that failed to open.
                    EndReceive(2);
                    return;
                }
                // Progress is raised after each written frame, with the bytes so far against the
                // announced size.
                _server.OnProcessChange?.Invoke(_addr, _uuid, _fileName, _size, _received, _index, _total);
                if (last)
                {
                    EndReceive(0);
                }
            }

            // Closes the file, raises OnResult and answers the peer with the result.
            private void EndReceive(int result)
            {
                try
                {
                    _file?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "can not close " + _fileName);
                    // A failure while closing turns even a complete file into result 2.
                    result = 2;
                }
                _file = null;
                _logger.Info(string.Format("receive file end {0} {1} [{2}/{3}] result {4}", _uuid, _fileName, _index, _total, result));
                _server.OnResult?.Invoke(_addr, result, _uuid, _index, _total);
                var answer = new JObject { ["cmd"] = "result", ["uuid"] = _uuid, ["index"] = _index, ["total"] = _total, ["result"] = result };
                // The same result the OnResult handlers saw goes back to the peer as a "result"
                // text frame: 0 for a whole file and 2 for a file error.
                SendText(answer.ToString(Formatting.None));
            }
        }
    }
}
