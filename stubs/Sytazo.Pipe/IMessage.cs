// Stand-in for the outside pipe library Sytazo.Pipe, which cannot be had here: only the members
// the server calls, with a message's bytes being the UTF-8 JSON of its properties.
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sytazo.Pipe.Protocol
{
    /// <summary>
    /// The type of every message; each message class names its id with <see cref="MessageAttribute"/>.
    /// </summary>
    public interface IMessage
    {
    }

    public static class MessageExtensions
    {
        // System.Version as its text, "1.2" or "1.2.3.4", which it parses back from.
        private static readonly JsonConverter[] Converters = { new VersionConverter() };

        public static byte[] ToBinary(this IMessage message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, Converters));
        }

        /// <summary>
        /// The reverse of <see cref="ToBinary"/>: reads the bytes as a message of the given type.
        /// </summary>
        public static IMessage FromBinary(byte[] data, Type messageType)
        {
            return (IMessage)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), messageType, Converters);
        }
    }
}
