/*
 * The server's reply with its name and version, framed under id 2.
 */
using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol.Messages
{
    [Message(2)]
    public class ResponseServerInfoMessage : IMessage
    {
        public string Name { get; set; }

        public System.Version Version { get; set; }
    }
}
