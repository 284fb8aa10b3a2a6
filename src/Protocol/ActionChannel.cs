using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EasiNote.Server.Protocol
{
    /// <summary>
    /// The sessions of a <see cref="MessageServer"/>, probed with a heartbeat when it is on.
    /// </summary>
    public class ActionChannel
    {
        private readonly List<MessageClient> _sessions = new List<MessageClient>();
        private readonly ManualResetEvent _closed = new ManualResetEvent(false);

        public bool IsHeartbeat { get; set; }

        /// <summary>
        /// Milliseconds between two heartbeats.
        /// </summary>
        public int HeartbeatInterval { get; set; }

        /// <summary>
        /// Raised at a heartbeat for each session whose client is gone.
        /// </summary>
        public event EventHandler<SessionEventArgs> OnChannelSessionDisconnected;

        public void RemoveSession(MessageClient session)
        {
            lock (_sessions)
            {
                _sessions.Remove(session);
            }
            session.Dispose();
        }

        internal void AddSession(MessageClient session)
        {
            lock (_sessions)
            {
                _sessions.Add(session);
            }
        }

        internal void Start()
        {
            if (IsHeartbeat)
            {
                new Thread(Heartbeat) { IsBackground = true }.Start();
            }
        }

        internal void Close()
        {
            _closed.Set();
            foreach (var session in TakeSessions(true))
            {
                session.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread of its own until Close, so one heartbeat never overlaps the next.
        /// </summary>
        private void Heartbeat()
        {
            while (!_closed.WaitOne(HeartbeatInterval))
            {
                // Walks a copy, so a handler may remove the session it is told of.
                foreach (var session in TakeSessions(false).Where(s => s.TryHeartbeat() == SendResult.Failed))
                {
                    OnChannelSessionDisconnected?.Invoke(this, new SessionEventArgs { Session = session });
                }
            }
        }

        private MessageClient[] TakeSessions(bool clear)
        {
            lock (_sessions)
            {
                var sessions = _sessions.ToArray();
                if (clear)
                {
                    _sessions.Clear();
                }
                return sessions;
            }
        }
    }
}
