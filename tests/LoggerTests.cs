/*
 * Drives the static Logger against its real log file in the roaming application data folder,
 * covering three things: the text of sent and received message lines, the size above which
 * clearing empties the file, and when an empty line is appended. Every test rewrites or deletes
 * that one file.
 */
using System;
using System.IO;
using System.Linq;
using EasiNote.Server;
using EasiNote.Server.Protocol;
using EasiNote.Server.Protocol.Messages;
using Xunit;

namespace EasiNoteServer.Tests
{
    /// <summary>
    /// The log where Logger puts it; one class, so its tests never share the file at once.
    /// </summary>
    public class LoggerTests
    {
        /// <summary>
        /// Must match the path Logger writes to, or the tests read a different file.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Velsatec\EasiNoteServer", "Log.txt");

        private static void WriteLog(int length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
            // Fills the log with exactly length bytes, since 'x' is one byte in UTF-8.
            File.WriteAllText(LogFilePath, new string('x', length));
        }

        [Fact]
        public void MessagesAreLoggedWithDirectionTypeIdBodyAndResult()
        {
            Logger.LogReceivedMessage(new RequestExitMessage());
            Logger.LogSentMessage(new ResponseServerInfoMessage { Name = "EasiNoteServer", Version = new Version(1, 2, 3, 4) }, SendResult.Failed);

            // Reverse then Take(2) puts the last line first, so lines[0] is the sent message,
            // logged second.
            var lines = File.ReadAllLines(LogFilePath).Reverse().Take(2).ToArray();
            // The body is the message's JSON with the version as text, and only a sent line
            // carries a result.
            Assert.EndsWith("  [Server]  Sent ResponseServerInfoMessage(2) : {\"Name\":\"EasiNoteServer\",\"Version\":\"1.2.3.4\"}. [Result]:Failed", lines[0]);
            Assert.EndsWith("  [Server]  Received RequestExitMessage(3) : {}. ", lines[1]);
        }

        [Fact]
        public void ClearingEmptiesOnlyALogOver150KB()
        {
            WriteLog(150 * 1024);
            Logger.TryToClearLogFile();
            // A file of exactly 150 * 1024 = 153600 bytes is kept, and one byte more is emptied,
            // so the limit is strictly greater than.
            Assert.Equal(150 * 1024, new FileInfo(LogFilePath).Length);

            WriteLog(150 * 1024 + 1);
            Logger.TryToClearLogFile();
            Assert.Equal(0, new FileInfo(LogFilePath).Length);
        }

        [Fact]
        public void EmptyLineIsAddedOnlyToALogWithText()
        {
            File.Delete(LogFilePath);
            Logger.LogEmptyLine();
            // With no file, none is created.
            Assert.False(File.Exists(LogFilePath));

            WriteLog(0);
            Logger.LogEmptyLine();
            // An empty file stays empty.
            Assert.Equal(0, new FileInfo(LogFilePath).Length);

            WriteLog(1);
            Logger.LogEmptyLine();
            Assert.Equal("x" + Environment.NewLine, File.ReadAllText(LogFilePath));
        }
    }
}
