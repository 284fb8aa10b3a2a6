using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Sytazo.Pipe.Protocol;

namespace EasiNote.Server.Protocol
{
    /// <summary>
    /// Serves any number of clients on the local named pipe <see cref="AppInfo.EasiNoteServerName"/>.
    /// </summary>
    public class MessageServer
    {
        private readonly object _listenLock = new object();
        private NamedPipeServerStream _listening;
        private bool _closed;

        public ActionChannel ActionChannel { get; } = new ActionChannel();

        public event EventHandler<MessageEventArgs> MessageReceived;

        public event EventHandler<MessageEventArgs> MessageSent;

        /// <summary>
        /// Opens the pipe, so a name already served fails here, then accepts clients in the background.
        /// </summary>
        public void Start()
        {
            _listening = CreatePipe();
            ActionChannel.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// Stops listening and the heartbeat and closes every session; waits for none of them, and
        /// does nothing more when called again.
        /// </summary>
        public void Close()
        {
            lock (_listenLock)
            {
                _closed = true;
                // Disposing the waiting pipe ends its wait, and with it Listen.
                _listening?.Dispose();
            }
            ActionChannel.Close();
        }

        internal void RaiseMessageReceived(MessageClient session, IMessage message)
        {
            MessageReceived?.Invoke(this, new MessageEventArgs { Session = session, Message = message });
        }

        internal void RaiseMessageSent(MessageClient session, IMessage message, SendResult result)
        {
            MessageSent?.Invoke(this, new MessageEventArgs { Session = session, Message = message, Result = result });
        }

        private static NamedPipeServerStream CreatePipe()
        {
            return new NamedPipeServerStream(AppInfo.EasiNoteServerName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task Listen()
        {
            while (true)
            {
                var pipe = _listening;
                try
                {
                    await pipe.WaitForConnectionAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var session = new MessageClient(this, pipe);
                ActionChannel.AddSession(session);
                new Thread(session.Receive) { IsBackground = true }.Start();
                lock (_listenLock)
                {
                    if (_closed)
                    {
                        return;
                    }
                    _listening = CreatePipe();
                }
            }
        }
    }
}
