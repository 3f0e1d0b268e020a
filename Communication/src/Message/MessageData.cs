using System.Text;

namespace Communication.Message
{
    public enum EmNettyMsgType : byte
    {
        Text = 1,
        File = 2,
    }

    /// <summary>
    /// One whole frame: its type and its payload. Text payloads are UTF-8 JSON.
    /// </summary>
    public class MessageData
    {
        public EmNettyMsgType Type { get; set; }

        public byte[] Data { get; set; }

        public string GetText()
        {
            return Encoding.UTF8.GetString(Data);
        }
    }
}
