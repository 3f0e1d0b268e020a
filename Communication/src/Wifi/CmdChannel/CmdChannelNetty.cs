/*
 * The handler is this object itself: ConnectAsync places it in a DotNetty pipeline, SendText
 * writes frames built by MessageEncoder, and ChannelRead passes raw bytes to the channel's
 * MessageDecoder and raises OnReviceTextData once per complete Text frame. Stop sets a volatile
 * flag before closing, so that ChannelInactive can tell a requested close from a lost link and can
 * choose between TransManager's two error calls. Every instance shares one event loop group, and
 * that group is shut down when the process exits.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Communication.Common;
using Communication.Message;
using Communication.Model;
using DotNetty.Buffers;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;

namespace Communication.Wifi.CmdChannel
{
    /// <summary>
    /// Command channel to one peer: a TCP client carrying Text frames both ways. A close that
    /// Stop did not ask for is reported to TransManager as a channel error.
    /// </summary>
    public class CmdChannelNetty : ChannelHandlerAdapter
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A group with a single event loop, shared by every instance, so all channel callbacks of
        /// all instances run on the same thread.
        /// </summary>
        private static readonly MultithreadEventLoopGroup _group = new MultithreadEventLoopGroup(1);

        private readonly ShareEndUser _user;
        private IChannel _channel;
        /// <summary>
        /// Volatile because Stop runs on the caller's thread, while the ConnectAsync continuation
        /// and ChannelInactive read the flag on the event loop.
        /// </summary>
        private volatile bool _stopped;

        public event Action<ShareEndUser, string> OnReviceTextData;

        static CmdChannelNetty()
        {
            // Under Mono an event loop thread still running at exit makes the process fail.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => _group.ShutdownGracefullyAsync(TimeSpan.Zero, TimeSpan.Zero).Wait(1000);
        }

        public CmdChannelNetty(ShareEndUser user)
        {
            _user = user;
        }

        // True when connected; false on any failure.
        public async Task<bool> ConnectAsync(string ip, int port)
        {
            try
            {
                var bootstrap = new Bootstrap()
                    .Group(_group)
                    .Channel<TcpSocketChannel>()
                    .Option(ChannelOption.TcpNodelay, true)
                    .Handler(new ActionChannelInitializer<ISocketChannel>(ch => ch.Pipeline.AddLast(this)));
                _channel = await bootstrap.ConnectAsync(new IPEndPoint(IPAddress.Parse(ip), port));
                _logger.Info(string.Format("command channel connected {0}:{1}", ip, port));
                // Checked after the await: if Stop ran during the connect, _channel was still
                // null, so Stop's close was skipped and the fresh channel has to be closed here.
                if (_stopped)
                {
                    await _channel.CloseAsync(); // Stop was called while connecting
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("command channel connect failed {0}:{1}", ip, port));
                return false;
            }
        }

        public void SendText(string text)
        {
            // Does nothing before a successful connect; the returned write task is not observed
            // here.
            _channel?.WriteAndFlushAsync(Unpooled.WrappedBuffer(MessageEncoder.SerializeText(text)));
        }

        public void Stop()
        {
            _stopped = true;
            _channel?.CloseAsync();
        }

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            // Without a decoder ahead in the pipeline, message is the raw buffer; the bytes are
            // copied out and the buffer released here.
            var buf = (IByteBuffer)message;
            var data = new byte[buf.ReadableBytes];
            buf.ReadBytes(data);
            buf.Release();
            // Looked up by channel and reset in ChannelInactive, so it can keep partial bytes
            // between reads; the loop drains frames until PopData returns null, and non-Text
            // frames are dropped.
            var decoder = MessageDecoder.GetInstance(context.Channel);
            decoder.DecodeData(data);
            MessageData frame;
            while ((frame = decoder.PopData()) != null)
            {
                // The catch sits inside the loop, so a throwing subscriber is logged and the
                // remaining frames of this read are still delivered.
                try
                {
                    if (frame.Type == EmNettyMsgType.Text)
                    {
                        OnReviceTextData?.Invoke(_user, frame.GetText());
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "command text handler failed");
                }
            }
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            MessageDecoder.GetInstance(context.Channel).Reset();
            base.ChannelInactive(context);
            // A close that Stop requested, or one that happens while the end is already
            // DisConnecting, is expected and is not reported.
            if (_stopped || _user.ConntionState == EmConnState.DisConnecting)
            {
                _logger.Info("command channel closed");
                return;
            }
            var manager = TransManager.Instance;
            bool netChanged = WifiWraper.GetInstance().IsNetChanged;
            _logger.Warn("command channel lost, network changed: " + netChanged);
            // The only thing deciding which TransManager call is made is WifiWraper.IsNetChanged;
            // both calls get the current session id and this end.
            if (!netChanged)
            {
                manager.OnWifiCmdChannelError_Only(manager.SessionId, _user);
            }
            else
            {
                manager.OnWifiCmdChannelError(manager.SessionId, _user);
            }
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            _logger.Error(exception, "command channel error");
            // If the channel was active, closing here raises ChannelInactive, so an error not
            // caused by Stop goes down the same reporting path as a dropped link.
            context.CloseAsync();
        }
    }
}
