using System;
using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol
{
    public class SessionEventArgs : EventArgs
    {
        public MessageClient Session { get; set; }
    }

    /// <summary>
    /// A message received from a session, or sent to it with its <see cref="Result"/>.
    /// </summary>
    public class MessageEventArgs : SessionEventArgs
    {
        public IMessage Message { get; set; }

        public SendResult Result { get; set; }
    }
}
