using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol.Messages
{
    /// <summary>
    /// A client asks for the server's name and version; answered with <see cref="ResponseServerInfoMessage"/>.
    /// </summary>
    [Message(1)]
    public class RequestServerInfoMessage : IMessage
    {
    }
}
