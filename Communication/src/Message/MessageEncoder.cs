using System.IO;
using System.Text;

namespace Communication.Message
{
    /// <summary>
    /// Frame: 1 byte type, 4 bytes payload length big-endian, then the payload. The same frame is
    /// used on Bluetooth SPP, the command channel and the file channel.
    /// </summary>
    public static class MessageEncoder
    {
        public const int HeaderLength = 5;

        public static byte[] SerializeText(string text)
        {
            var payload = Encoding.UTF8.GetBytes(text);
            return Serialize(EmNettyMsgType.Text, payload, payload.Length);
        }

        public static byte[] SerializeFileMessage(string path)
        {
            var payload = File.ReadAllBytes(path);
            return Serialize(EmNettyMsgType.File, payload, payload.Length);
        }

        public static byte[] Serialize(EmNettyMsgType type, byte[] payload, int count)
        {
            var frame = new byte[HeaderLength + count];
            frame[0] = (byte)type;
            frame[1] = (byte)(count >> 24);
            frame[2] = (byte)(count >> 16);
            frame[3] = (byte)(count >> 8);
            frame[4] = (byte)count;
            System.Buffer.BlockCopy(payload, 0, frame, HeaderLength, count);
            return frame;
        }
    }
}
