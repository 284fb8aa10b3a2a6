using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EasiNote.Server.Protocol.Messages;
using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol
{
    /// <summary>
    /// A message on the pipe: its id (Int32), the body's length (Int32), both little-endian, then the
    /// body, which is the message's <see cref="MessageExtensions.ToBinary"/>.
    /// </summary>
    public static class Frame
    {
        /// <summary>
        /// Id of the heartbeat frame, which no message uses; readers pass over it.
        /// </summary>
        public const int HeartbeatId = 0;

        private static readonly Dictionary<int, Type> MessageTypes = new[]
        {
            typeof(RequestServerInfoMessage), typeof(ResponseServerInfoMessage), typeof(RequestExitMessage)
        }.ToDictionary(t => t.GetCustomAttribute<MessageAttribute>().Id);

        public static void Write(Stream stream, IMessage message)
        {
            Write(stream, message.GetType().GetCustomAttribute<MessageAttribute>().Id, message.ToBinary());
        }

        public static void Write(Stream stream, int id, byte[] body)
        {
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(id).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads the next message, passing over frames whose id no message has; null at the end of
        /// the stream.
        /// </summary>
        public static IMessage Read(Stream stream)
        {
            while (true)
            {
                var header = ReadBytes(stream, 8);
                var body = header == null ? null : ReadBytes(stream, BitConverter.ToInt32(header, 4));
                if (body == null)
                {
                    return null;
                }

                if (MessageTypes.TryGetValue(BitConverter.ToInt32(header, 0), out var type))
                {
                    return MessageExtensions.FromBinary(body, type);
                }
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }
    }
}
