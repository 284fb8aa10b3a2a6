using System;
using System.IO.Pipes;
using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol
{
    /// <summary>
    /// The session of one client connected to the <see cref="MessageServer"/>.
    /// </summary>
    public class MessageClient : IDisposable
    {
        private readonly MessageServer _server;
        private readonly PipeStream _pipe;
        private readonly object _writeLock = new object();

        internal MessageClient(MessageServer server, PipeStream pipe)
        {
            _server = server;
            _pipe = pipe;
        }

        /// <summary>
        /// Sends one frame to the client; a closed or broken pipe gives <see cref="SendResult.Failed"/>.
        /// </summary>
        public SendResult TrySend(IMessage message)
        {
            var result = TryWrite(() => Frame.Write(_pipe, message));
            _server.RaiseMessageSent(this, message, result);
            return result;
        }

        /// <summary>
        /// Writes a heartbeat frame; fails when the client is gone.
        /// </summary>
        internal SendResult TryHeartbeat()
        {
            return TryWrite(() => Frame.Write(_pipe, Frame.HeartbeatId, new byte[0]));
        }

        /// <summary>
        /// Raises MessageReceived for each message the client sends, until its pipe ends or closes.
        /// </summary>
        internal void Receive()
        {
            try
            {
                IMessage message;
                while ((message = Frame.Read(_pipe)) != null)
                {
                    _server.RaiseMessageReceived(this, message);
                }
            }
            catch (Exception)
            {
                // The pipe broke or was closed; the heartbeat reports the session.
            }
        }

        private SendResult TryWrite(Action write)
        {
            try
            {
                lock (_writeLock)
                {
                    write();
                }
                return SendResult.Success;
            }
            catch (Exception)
            {
                return SendResult.Failed;
            }
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
