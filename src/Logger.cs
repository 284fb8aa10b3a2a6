/*
 * Appends timestamped lines to a log file in the user's application-data folder, and the logging
 * methods catch their own exceptions so that callers are not interrupted. TryToClearLogFile
 * empties the file once it grows past 150 KB, and LogEmptyLine separates runs. Protocol messages
 * are written as their type name, the id from MessageAttribute and their binary form read as UTF-8
 * text, with a send result when there is one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Sytazo.Pipe.Protocol;
using EasiNote.Server.Protocol;

namespace EasiNote.Server
{
    /// <summary>
    /// Its name is printed as the first word of each logged protocol message.
    /// </summary>
    enum MessageSourceType
    {
        Received,
        Sent
    }

    internal static class Logger
    {
        private static string _logFilePath;
        private const string LogFile = "Log.txt";
        private const string LogFolder = @"Velsatec\EasiNoteServer";

        public static void LogMessage(string message)
        {
            try
            {
                var sb = new StringBuilder();
                var now = DateTime.Now;
                // Uses the default DateTime text, which follows the current culture and stops at
                // seconds, then adds milliseconds, e.g. "… 12:30:05.042  [Server]  text".
                sb.AppendLine($"{now}.{now:fff}  [Server]  {message}");
                File.AppendAllText(LogFilePath, sb.ToString());
            }
            catch (Exception)
            {

            }
        }

        public static void LogException(Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                var now = DateTime.Now;
                sb.AppendLine($"{now}.{now:fff}  [Server]  {ex.Message}");
                sb.AppendLine(ex.StackTrace);
                File.AppendAllText(LogFilePath, sb.ToString());
            }
            catch (Exception)
            {

            }
        }

        public static void LogEmptyLine()
        {
            try
            {
                // A blank line is added only when the file exists and is non-empty, so a fresh log
                // does not start with one.
                if (!File.Exists(LogFilePath))
                {
                    return;
                }

                var fileInfo = new FileInfo(LogFilePath);
                if (fileInfo.Length == 0)
                {
                    return;
                }

                var sb = new StringBuilder();
                sb.AppendLine();
                File.AppendAllText(LogFilePath, sb.ToString());
            }
            catch (Exception)
            {

            }
        }

        private static void LogServerMessage(IMessage message, MessageSourceType sourceType, string result = "")
        {
            try
            {
                var type = message.GetType();
                var sb = new StringBuilder();
                // Stays -1 when the message type has no MessageAttribute.
                var id = -1;
                var messageAttr = type.GetCustomAttributes(false).OfType<MessageAttribute>().FirstOrDefault();
                if (messageAttr != null)
                {
                    id = messageAttr.Id;
                }

                // The body is the message's binary form decoded as UTF-8 and trimmed; with no
                // result, the line ends in ". " with nothing after it.
                sb.AppendLine(Encoding.UTF8.GetString(message.ToBinary()));
                var resultLog = string.Empty;
                if (!string.IsNullOrWhiteSpace(result))
                {
                    resultLog = "[Result]:" + result;
                }
                LogMessage($"{sourceType} {type.Name}({id}) : {sb.ToString().Trim()}. {resultLog}");
            }
            catch (Exception e)
            {
                // Formatting failures go through LogException, which records the stack trace and
                // catches its own exceptions too.
                LogException(e);
            }
        }

        public static void LogReceivedMessage(IMessage message)
        {
            LogServerMessage(message, MessageSourceType.Received, "");
        }

        public static void LogSentMessage(IMessage message, SendResult sendResult)
        {
            LogServerMessage(message, MessageSourceType.Sent, sendResult.ToString());
        }

        public static void TryToClearLogFile()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    var info = new FileInfo(LogFilePath);
                    // 150 * 1024 = 153600 bytes; a file at or below that is kept, and a larger one
                    // is deleted and recreated empty, so its whole history is lost.
                    if (info.Length <= 150 * 1024)
                    {
                        return;
                    }
                    File.Delete(LogFilePath);
                    // File.Create returns an open stream, which is disposed so that later appends
                    // can open the file.
                    File.Create(LogFilePath).Dispose();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Resolves %AppData%\Velsatec\EasiNoteServer\Log.txt once and creates the folder if needed.
        /// On failure it returns null, which makes the later file calls throw inside their own try
        /// blocks.
        /// </summary>
        private static string LogFilePath
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_logFilePath))
                    {
                        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LogFolder);
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        _logFilePath = Path.Combine(path, LogFile);
                    }
                    return _logFilePath;
                }
                catch (Exception)
                {
                    return _logFilePath;
                }
            }
        }
    }


}
