using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol.Messages
{
    /// <summary>
    /// A client asks the server to close and the process to exit.
    /// </summary>
    [Message(3)]
    public class RequestExitMessage : IMessage
    {
    }
}
