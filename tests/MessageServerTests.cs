/*
 * Runs a MessageServer with its heartbeat on and talks to it through a real named pipe client,
 * with Frame on both ends. The tests cover a server info request answered on its own session, a
 * dropped client reported once and then no longer probed, and an exit request that closes the
 * server and refuses later connects; a fourth checks that Frame.Read skips heartbeat frames.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using EasiNote.Server;
using EasiNote.Server.Protocol;
using EasiNote.Server.Protocol.Messages;
using Xunit;

namespace EasiNoteServer.Tests
{
    /// <summary>
    /// The server as App joins it, with a real client on its pipe. One class, so its tests never
    /// serve the pipe name at the same time.
    /// </summary>
    public class MessageServerTests
    {
        /// <summary>
        /// Milliseconds for every connect and task wait.
        /// </summary>
        private const int Timeout = 5000;

        private static MessageServer CreateServer(int heartbeatInterval)
        {
            var server = new MessageServer();
            // Without this, ActionChannel.Start starts no heartbeat thread and gone clients are
            // never reported.
            server.ActionChannel.IsHeartbeat = true;
            server.ActionChannel.HeartbeatInterval = heartbeatInterval;
            return server;
        }

        private static NamedPipeClientStream Connect()
        {
            // "." is the local machine.
            var client = new NamedPipeClientStream(".", AppInfo.EasiNoteServerName, PipeDirection.InOut);
            client.Connect(Timeout);
            return client;
        }

        [Fact]
        public void ServerInfoRequestIsAnsweredToItsSession()
        {
            var server = CreateServer(50);
            var sent = new TaskCompletionSource<MessageEventArgs>();
            server.MessageReceived += (sender, args) =>
            {
                if (args.Message is RequestServerInfoMessage)
                {
                    // The handler runs on the session's receive thread and answers through that
                    // session, so only this client gets the reply.
                    args.Session.TrySend(new ResponseServerInfoMessage { Name = "EasiNoteServer", Version = new Version(1, 2, 3, 4) });
                }
            };
            // TrySetResult keeps a second send from throwing.
            server.MessageSent += (sender, args) => sent.TrySetResult(args);
            server.Start();
            try
            {
                using (var client = Connect())
                {
                    Frame.Write(client, new RequestServerInfoMessage());

                    // Frame.Read passes over any 50 ms heartbeat frames that arrive before the
                    // response.
                    var response = Assert.IsType<ResponseServerInfoMessage>(Frame.Read(client));
                    Assert.Equal("EasiNoteServer", response.Name);
                    Assert.Equal(new Version(1, 2, 3, 4), response.Version);
                    // MessageSent is raised after the write, possibly after the client has read
                    // it, hence the wait.
                    Assert.True(sent.Task.Wait(Timeout));
                    Assert.Equal(SendResult.Success, sent.Task.Result.Result);
                    Assert.Same(response.GetType(), sent.Task.Result.Message.GetType());
                }
            }
            finally
            {
                // Closing frees the pipe name for the next test.
                server.Close();
            }
        }

        [Fact]
        public void HeartbeatReportsAGoneClientOnceItIsRemoved()
        {
            var server = CreateServer(100);
            var received = new TaskCompletionSource<MessageClient>();
            var gone = new TaskCompletionSource<MessageClient>();
            var reports = 0;
            server.MessageReceived += (sender, args) => received.TrySetResult(args.Session);
            server.ActionChannel.OnChannelSessionDisconnected += (sender, args) =>
            {
                Interlocked.Increment(ref reports);
                // Removing here works because Heartbeat walks a copy of the sessions; it also
                // disposes the session.
                server.ActionChannel.RemoveSession(args.Session);
                gone.TrySetResult(args.Session);
            };
            server.Start();
            try
            {
                using (var client = Connect())
                {
                    Frame.Write(client, new RequestServerInfoMessage());
                    Assert.True(received.Task.Wait(Timeout));
                    // 400 ms spans about four 100 ms heartbeats while the client is connected, and
                    // each write succeeds.
                    Thread.Sleep(400);
                    Assert.Equal(0, reports);
                }

                // Disposing the client breaks the pipe, so the next heartbeat write fails and
                // raises the event.
                Assert.True(gone.Task.Wait(Timeout));
                Assert.Same(received.Task.Result, gone.Task.Result);
                Thread.Sleep(400);
                // About four more heartbeats have passed, and a count still at 1 shows the removed
                // session is no longer probed.
                Assert.Equal(1, reports);
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void ExitRequestClosesTheServerAndEndsTheClientsPipe()
        {
            // A 5000 ms interval keeps heartbeats out of this test.
            var server = CreateServer(5000);
            var closed = new TaskCompletionSource<MessageClient>();
            server.MessageReceived += (sender, args) =>
            {
                if (args.Message is RequestExitMessage)
                {
                    // Close disposes every session's pipe, including this one, ending its Receive
                    // loop.
                    server.Close();
                    closed.TrySetResult(args.Session);
                }
            };
            server.Start();
            using (var client = Connect())
            {
                Frame.Write(client, new RequestExitMessage());

                Assert.True(closed.Task.Wait(Timeout));
                // The server end is gone, so the client reads end of stream and gets null.
                Assert.Null(Frame.Read(client));
                // The session's pipe is disposed, so the write fails.
                Assert.Equal(SendResult.Failed, closed.Task.Result.TrySend(new ResponseServerInfoMessage()));
                // A second Close must not throw.
                server.Close();
            }
            using (var late = new NamedPipeClientStream(".", AppInfo.EasiNoteServerName, PipeDirection.InOut))
            {
                // Close disposed the waiting pipe and Listen made no new one, so no server
                // instance remains and the connect times out after 300 ms.
                Assert.Throws<TimeoutException>(() => late.Connect(300));
            }
        }

        [Fact]
        public void FrameReadPassesOverHeartbeatsAndEndsWithTheStream()
        {
            var stream = new MemoryStream();
            // A heartbeat frame is just the 8-byte header with length 0.
            Frame.Write(stream, Frame.HeartbeatId, new byte[0]);
            Frame.Write(stream, new RequestExitMessage());
            stream.Position = 0;

            Assert.IsType<RequestExitMessage>(Frame.Read(stream));
            // After the message the stream is empty, so the header read returns null.
            Assert.Null(Frame.Read(stream));
        }
    }
}
