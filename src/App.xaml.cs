/*
 * Keeps one server process running per machine and prefers the newest version of it. On startup
 * the process finds every other running process that has the listed name or its own name. It kills
 * all of them but the first, then compares its own version with that first one's, each read from
 * the executable's product version. A newer current process kills the first one and starts
 * serving. An equal one starts only if it created the named mutex, and in every other case the
 * current process shuts itself down. Serving means building one static MessageServer that answers
 * server-info and exit requests and logs each message, and OnExit disposes the mutex and closes
 * that server.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using EasiNote.Server.Protocol;
using EasiNote.Server.Protocol.Messages;

namespace EasiNote.Server
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Names searched for running servers; OnStartup appends this process's own name, so copies
        /// running under the current executable's name are found too.
        /// </summary>
        private readonly IList<string> _names = new List<string>
        {
            "EasiNoteServer"
        };
        /// <summary>
        /// Static so the static start and close helpers and the message handlers all share one
        /// server instance; it stays null until TryToStartServer creates it.
        /// </summary>
        private static MessageServer _messageServer;
        /// <summary>
        /// Created with initial ownership and held until OnExit disposes it; createdNew is false
        /// when a mutex of that name already existed, which means another copy had opened it.
        /// </summary>
        private System.Threading.Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool createdNew;
            try
            {
                _mutex = new System.Threading.Mutex(true, AppInfo.EasiNoteServerName, out createdNew);
            }
            catch (System.Exception ex)
            {
                // If the mutex cannot be created, the process treats itself as the first owner, so
                // the equal-version branch below will still let it start.
                createdNew = true;
                Logger.LogMessage(ex.Message);
            }
            // An oversized log is cleared before anything is written, and the blank line then
            // separates this run's entries from earlier ones.
            Logger.TryToClearLogFile();
            Logger.LogEmptyLine();
            var currentProcess = Process.GetCurrentProcess();
            var currentName = currentProcess.ProcessName;
            Logger.LogMessage($"Process started, pid = {currentProcess.Id}");

            _names.Add(currentName);

            var runningProcess = new List<Process>();
            // Each name is searched once, so a copy is not found twice when the current name is the
            // listed one (process names are not case-sensitive on Windows).
            foreach (var name in _names.Distinct(System.StringComparer.OrdinalIgnoreCase))
            {
                // The current pid is excluded, so only other copies are collected, from the listed
                // name and the current name alike.
                runningProcess.AddRange(Process.GetProcessesByName(name).Where(p => p.Id != currentProcess.Id));
            }
            // With no other copy running, the version checks are skipped and the server starts at
            // once.
            if (!runningProcess.Any())
            {
                Logger.LogMessage("No running servers found, to start a new one...");
                SetWorkingDirectory();
                TryToStartServer();
                return;
            }

            foreach (var rp in runningProcess)
            {
                Logger.LogMessage($"Runing server found, pid = {rp.Id}");
            }

            // Only the first process found is compared by version; every other copy is killed
            // beforehand whatever its version, e.g. with three copies found, two are killed and
            // one is kept for comparison.
            var firstProcess = runningProcess.First();

            var otherProcesses = runningProcess.Where(x => x != firstProcess);
            foreach (var process in otherProcesses)
            {
                Logger.LogMessage($"To kill running server: pid = {process.Id}");
                TryToKillProcess(process);
            }

            var currentVersion = GetAssemblyVersion(GetMainModuleFilePath(currentProcess.Id));
            var processVersion = GetAssemblyVersion(GetMainModuleFilePath(firstProcess.Id));
            Logger.LogMessage($"The first running server process: pid = {firstProcess.Id}, version = {processVersion}");
            Logger.LogMessage($"Current process: pid = {currentProcess.Id}, version = {currentVersion}");

            if (currentVersion > processVersion)
            {
                Logger.LogMessage($"To kill process: pid = {firstProcess.Id}, version = {processVersion}");
                TryToKillProcess(firstProcess);
                // Gives the killed process a moment to exit before this one starts its own server.
                System.Threading.Thread.Sleep(200);
                Logger.LogMessage("To start a new server...");
                SetWorkingDirectory();
                TryToStartServer();
                return;
            }

            if (currentVersion == processVersion)
            {
                try
                {
                    // With equal versions, this copy serves only when it created the mutex itself;
                    // otherwise control falls through to shutting down.
                    if (createdNew)
                    {
                        Logger.LogMessage($"Not Mutex, to start myself, pid = {currentProcess.Id}");
                        SetWorkingDirectory();
                        TryToStartServer();
                        return;
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.LogMessage(ex.Message);
                }
            }

            // Reached when the current version is lower, or equal while the mutex already existed,
            // and the running server is left in place.
            Logger.LogMessage($"To kill myself, pid = {currentProcess.Id} ...");
            Current.Shutdown();
            Logger.LogMessage("Exited.");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The mutex is released before the server is closed; when this process never started a
            // server, TryToCloseServer skips the null instance.
            _mutex?.Dispose();
            base.OnExit(e);

            TryToCloseServer();
        }

        /// <summary>
        /// A failed kill, for example on a process that already exited, is only logged, so startup
        /// continues with the next step.
        /// </summary>
        private static void TryToKillProcess(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (System.Exception ex)
            {
                Logger.LogMessage($"Failed to kill process: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes the folder holding this assembly the current directory before the server starts;
        /// nothing changes when the location or its folder is empty.
        /// </summary>
        private static void SetWorkingDirectory()
        {
            var currentModuleFilePath = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(currentModuleFilePath))
            {
                return;
            }

            var processFolder = Path.GetDirectoryName(currentModuleFilePath);
            if (!string.IsNullOrEmpty(processFolder))
            {
                Directory.SetCurrentDirectory(processFolder);
            }
        }

        /// <summary>
        /// Asks WMI's Win32_Process for the executable path and falls back to Process.MainModule
        /// only when the query throws. It returns null when the query finds no row or both attempts
        /// fail.
        /// </summary>
        private static string GetMainModuleFilePath(int processId)
        {
            try
            {
                using (var mos = new ManagementObjectSearcher($"SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    using (var results = mos.Get())
                    {
                        var mo = results.Cast<ManagementObject>().FirstOrDefault();
                        if (mo != null)
                        {
                            return (string)mo["ExecutablePath"];
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                try
                {
                    Logger.LogMessage($"Failed to get ExecutablePath: {ex.Message}");
                    Logger.LogMessage("Try to get ExecutablePath via MainModule.FileName");
                    return Process.GetProcessById(processId).MainModule.FileName;
                }
                catch (System.Exception exe)
                {
                    Logger.LogMessage($"Failed to get ExecutablePath: {exe.Message}");
                }
            }

            return null;
        }

        private static System.Version GetAssemblyVersion(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return new System.Version();
            }

            var fileInfo = FileVersionInfo.GetVersionInfo(fileName);
            var version = fileInfo.ProductVersion;
            System.Version.TryParse(version, out var assemblyVersion);
            return assemblyVersion ?? new System.Version();
        }

        private static void TryToStartServer()
        {
            try
            {
                _messageServer = new MessageServer();
                // Heartbeats run every 5000 ms on the action channel, and disconnected sessions
                // are removed from it.
                _messageServer.ActionChannel.IsHeartbeat = true;
                _messageServer.ActionChannel.HeartbeatInterval = 5000;
                _messageServer.ActionChannel.OnChannelSessionDisconnected += (sender, args) =>
                {
                    _messageServer.ActionChannel.RemoveSession(args.Session);
                };

                _messageServer.MessageReceived += (sender, args) =>
                {
                    if (args.Message is RequestServerInfoMessage)
                    {
                        // The reply carries this assembly's title and its file version attribute,
                        // which is parsed into a Version.
                        var assembly = Assembly.GetExecutingAssembly();
                        var info = System.Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
                        var attribute = (AssemblyFileVersionAttribute)System.Attribute.GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute));
                        args.Session.TrySend(new ResponseServerInfoMessage
                        {
                            Name = ((AssemblyTitleAttribute)info).Title,
                            Version = System.Version.Parse(attribute.Version)
                        });
                    }

                    if (args.Message is RequestExitMessage)
                    {
                        TryToCloseServer();
                        // Shutdown runs through the application dispatcher; it then raises OnExit,
                        // which calls TryToCloseServer a second time.
                        Current.Dispatcher.Invoke(() => { Current.Shutdown(); });
                    }

                    // Every received message is logged after it is handled, exit requests
                    // included.
                    Logger.LogReceivedMessage(args.Message);
                };
                _messageServer.MessageSent += (sender, args) =>
                {
                    Logger.LogSentMessage(args.Message, args.Result);
                };
                _messageServer.Start();
                Logger.LogMessage("Server started.");
            }
            catch (System.Exception ex)
            {
                Logger.LogMessage($"Failed to start server: {ex.Message}");
                // A server that fails to start ends the application rather than leaving a copy
                // running without serving.
                Current.Shutdown();
            }
        }

        private static void TryToCloseServer()
        {
            try
            {
                // Can be reached twice, from the exit request and from OnExit; close failures are
                // only logged.
                _messageServer?.Close();
            }
            catch (System.Exception ex)
            {
                Logger.LogMessage($"Failed to close server: {ex.Message}");
            }
        }
    }
}
