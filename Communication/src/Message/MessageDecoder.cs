using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Communication.Message
{
    /// <summary>
    /// Puts frames back together from the bytes of one connection, which may split a frame or
    /// carry several. One decoder is kept per connection key.
    /// </summary>
    public class MessageDecoder
    {
        private static readonly ConcurrentDictionary<object, MessageDecoder> _decoders = new ConcurrentDictionary<object, MessageDecoder>();

        private readonly List<byte> _buffer = new List<byte>();
        private readonly Queue<MessageData> _frames = new Queue<MessageData>();

        public static MessageDecoder GetInstance(object key)
        {
            return _decoders.GetOrAdd(key, k => new MessageDecoder());
        }

        /// <summary>
        /// Appends the bytes and queues every whole frame. True when at least one frame is queued.
        /// </summary>
        public bool DecodeData(byte[] data)
        {
            lock (this)
            {
                _buffer.AddRange(data);
                while (_buffer.Count >= MessageEncoder.HeaderLength)
                {
                    int length = (_buffer[1] << 24) | (_buffer[2] << 16) | (_buffer[3] << 8) | _buffer[4];
                    if (_buffer.Count < MessageEncoder.HeaderLength + length)
                    {
                        break;
                    }
                    var payload = _buffer.GetRange(MessageEncoder.HeaderLength, length).ToArray();
                    _frames.Enqueue(new MessageData { Type = (EmNettyMsgType)_buffer[0], Data = payload });
                    _buffer.RemoveRange(0, MessageEncoder.HeaderLength + length);
                }
                return _frames.Count > 0;
            }
        }

        /// <summary>
        /// The next whole frame, or null when none is queued.
        /// </summary>
        public MessageData PopData()
        {
            lock (this)
            {
                return _frames.Count > 0 ? _frames.Dequeue() : null;
            }
        }

        /// <summary>
        /// Gives back the room a large frame, such as a thumbnail, left in the buffer. The queued
        /// frames and the bytes of a frame that isn't whole yet stay.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                _buffer.TrimExcess();
            }
        }
    }
}
