/*
 * Runs as a Windows service whose OnStart and OnStop go through StartRaptor and StopRaptor, which
 * load the config and build or tear down the RaptorServer and a Nancy listener on localhost. The
 * server and config sit in static fields that other code reaches through GetController and
 * GetConfig; both are null until the first start. A named pipe carries messages from the tray app
 * into OnPipeData. That method either handles a tray request, answering on the same pipe, or
 * passes the message to TrayCommunicator as the reply to a pending Command. The pipe survives
 * server restarts and is reopened whenever the tray disconnects.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using CoreScanner;
using log4net;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using RaptorCommon;
using RaptorPipes;

[assembly: log4net.Config.XmlConfigurator]

namespace RaptorService
{
    /// <summary>
    /// The Windows service: loads the config, runs the RaptorServer and the REST API, and keeps the
    /// pipe to the tray app.
    /// </summary>
    public class RaptorService : ServiceBase, IRaptorService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public const string PIPE_NAME = "WebLinkPCServerPipe";

        private static RaptorService _instance;
        private static RaptorServer _server;
        private static ConfigManager _configMgr;
        /// <summary>
        /// Created lazily by GetScanner and cleared on stop, so each start chooses the driver again
        /// from the freshly loaded config.
        /// </summary>
        private CCoreScanner _scanner;
        private NancyHost _host;
        private ServerPipe _pipe;
        private readonly TrayCommunicator _communicator;

        public bool ServerRunning { get; private set; }
        public bool PipeConnected { get { return _pipe != null && _pipe.IsConnected(); } }

        public event EventHandler<ScannerInstallEventArgs> InstallerStartedEvent;
        public event EventHandler<ScannerInstallEventArgs> InstallerCompletedEvent;

        public RaptorService()
        {
            ServiceName = "WebLinkPCServer";
            _communicator = new TrayCommunicator(this);
            // Static so GetInstance reaches the service from code that holds no reference to it;
            // the last instance constructed wins.
            _instance = this;
        }

        public static RaptorServer GetController()
        {
            return _server;
        }

        public static ConfigManager GetConfig()
        {
            return _configMgr;
        }

        public static RaptorService GetInstance()
        {
            return _instance;
        }

        protected override void OnStart(string[] args)
        {
            StartRaptor(args);
        }

        protected override void OnStop()
        {
            StopRaptor();
        }

        public void StartRaptor(string[] args)
        {
            _logger.Info("Starting the server.");
            // A new config is loaded on every start, so a port saved through SetPort only takes
            // effect at the next start or restart.
            _configMgr = new ConfigManager();
            _configMgr.LoadConfig();
            _server = new RaptorServer(this, _configMgr);
            _host = new NancyHost(new Bootstrapper(), new Uri("http://localhost:" + _configMgr.config.ServerPort));
            _host.Start();
            // The pipe is opened only here while it is null, so a stop and start keeps the tray's
            // connection, and a pipe that failed to open is retried on the next start.
            if (_pipe == null)
                OpenPipe();
            ServerRunning = true;
            _logger.Info("Server running on port " + _configMgr.config.ServerPort);
        }

        public void StopRaptor(bool restart = false)
        {
            _logger.Info("Stopping the server.");
            // After this the server is null, so GetController returns null and a GetStatus request
            // is answered with an empty message.
            if (_server != null)
            {
                _server.Shutdown();
                _server.Dispose();
                _server = null;
            }
            if (_host != null)
            {
                _host.Stop();
                _host.Dispose();
                _host = null;
            }
            _scanner = null;
            ServerRunning = false;
            // Restart stops and then starts in the same call, on the caller's thread, which
            // reloads the config.
            if (restart)
                StartRaptor(new string[0]);
        }

        /// <summary>
        /// The project's MockDevice when the config's Debug text names it, else the driver.
        /// </summary>
        public CCoreScanner GetScanner()
        {
            // The driver is created once and reused; if creation throws, the error is logged, null
            // is returned and the next call tries again.
            if (_scanner == null)
            {
                try
                {
                    if (_configMgr.config.Debug.Contains("MockDevice"))
                        _scanner = new MockDevice();
                    else
                        _scanner = new CCoreScannerClass();
                }
                catch (Exception e)
                {
                    _logger.Error("Unable to create the scanner driver: " + e.Message);
                }
            }
            return _scanner;
        }

        #region Tray app
        private void OpenPipe()
        {
            try
            {
                _pipe = new ServerPipe(PIPE_NAME, 1);
                _pipe.ReadDataEvent += OnPipeData;
                _pipe.PipeClosedEvent += OnPipeClosed;
                // Both handlers are attached before BeginConnect, so they are in place when the
                // tray connects.
                _pipe.BeginConnect();
            }
            catch (Exception e)
            {
                _logger.Error("Unable to open the pipe to the tray app: " + e.Message);
                // Left null so PipeConnected reads false and the next StartRaptor retries the
                // open.
                _pipe = null;
            }
        }

        /// <summary>
        /// After the tray disconnects, the pipe waits for it again.
        /// </summary>
        private void OnPipeClosed(object sender, EventArgs e)
        {
            // The closed pipe is disposed before a new one is opened under the same name.
            _pipe.Dispose();
            OpenPipe();
        }

        public void SendMessage(PipeCommands pcmd, string message = "")
        {
            // With no tray connected, messages are logged and dropped, not queued.
            if (!PipeConnected)
            {
                _logger.Warn("No tray app connected, not sent: " + pcmd + " " + message);
                return;
            }
            _pipe.SendCommandAsync(new PipeCommand(pcmd.ToString(), message));
        }

        public void SendLaunchPackage(LaunchPackage package)
        {
            SendMessage(PipeCommands.LaunchInstaller, package.ToString());
        }

        public ITrayCommunicator GetCommunicator()
        {
            return _communicator;
        }

        /// <summary>
        /// The tray's requests are answered here; anything else is the reply to a Command.
        /// </summary>
        private void OnPipeData(object sender, PipeEventArgs e)
        {
            string message = e.m_cmd.GetMessage();
            PipeCommands command;
            // Command text that is not a PipeCommands name is ignored, so a Command waiting on it
            // times out instead.
            if (!Enum.TryParse(e.m_cmd.GetCommand(), out command))
                return;
            _logger.Info("Tray message: " + command + " " + message);
            // The same config object is changed in place by SetPort and SetTrayAutoLoad before
            // SaveConfig writes it.
            ConfigInfo config = _configMgr.config;
            switch (command)
            {
                case PipeCommands.InstallStarted:
                    InstallerStartedEvent?.Invoke(this, new ScannerInstallEventArgs(message));
                    break;
                case PipeCommands.InstallComplete:
                    InstallerCompletedEvent?.Invoke(this, new ScannerInstallEventArgs(message));
                    break;
                case PipeCommands.StartServer:
                    if (!ServerRunning)
                        StartRaptor(new string[0]);
                    break;
                case PipeCommands.StopServer:
                    // Only the server stops; the pipe stays open, so the tray can still send
                    // StartServer.
                    StopRaptor();
                    break;
                case PipeCommands.RestartServer:
                    StopRaptor(true);
                    break;
                case PipeCommands.GetPort:
                    // Each reply reuses the request's command name, so the tray can match it to
                    // its request.
                    SendMessage(command, config.ServerPort);
                    break;
                case PipeCommands.SetPort:
                    // The new port is only saved; the running listener keeps the old port until a
                    // restart reloads the config.
                    config.ServerPort = message;
                    _configMgr.SaveConfig();
                    break;
                case PipeCommands.GetStatus:
                    SendMessage(command, _server == null ? "" : JsonConvert.SerializeObject(_server.GetServerStatus()));
                    break;
                case PipeCommands.GetTrayAutoLoad:
                    SendMessage(command, config.LoadTrayApp.ToString());
                    break;
                case PipeCommands.SetTrayAutoLoad:
                    // Only "true" in any case enables auto-load: "True" turns it on and "yes"
                    // turns it off.
                    config.LoadTrayApp = message.ToLower() == "true";
                    _configMgr.SaveConfig();
                    if (config.LoadTrayApp)
                        ShortcutHelper.AddTaskTrayShortcut();
                    else
                        ShortcutHelper.RemoveTaskTrayShortcut();
                    break;
                case PipeCommands.GetServerRoot:
                    SendMessage(command, config.Root);
                    break;
                default:
                    // Any other known command is taken as the answer to a Command call in
                    // progress. If none is waiting, it is still stored and signals, but Command
                    // resets both before its next send.
                    _communicator.OnReply(e.m_cmd);
                    break;
            }
        }

        /// <summary>
        /// Passes a command to the tray and waits briefly for its reply.
        /// </summary>
        private class TrayCommunicator : ITrayCommunicator
        {
            /// <summary>
            /// Milliseconds: Command gives null when no reply arrives within two seconds.
            /// </summary>
            private const int ReplyTimeout = 2000;
            private readonly RaptorService _service;
            private readonly AutoResetEvent _replied = new AutoResetEvent(false);
            /// <summary>
            /// Commands run one at a time, so a reply can only be matched to the single command
            /// waiting.
            /// </summary>
            private readonly object _commandLock = new object();
            private PipeCommand _reply;

            public TrayCommunicator(RaptorService service)
            {
                _service = service;
            }

            public PipeCommand Command(PipeCommands command, string message)
            {
                if (!_service.PipeConnected)
                    return null;
                lock (_commandLock)
                {
                    // Cleared before sending, so a stored earlier reply is not returned for this
                    // command.
                    _reply = null;
                    _replied.Reset();
                    _service.SendMessage(command, message);
                    return _replied.WaitOne(ReplyTimeout) ? _reply : null;
                }
            }

            public void OnReply(PipeCommand reply)
            {
                // Runs on the pipe's event thread; _reply is written before Set, so the waking
                // Command reads it.
                _reply = reply;
                _replied.Set();
            }
        }
        #endregion
    }

    public static class Program
    {
        public static void Main()
        {
            // Blocks while the service control manager runs the service.
            ServiceBase.Run(new RaptorService());
        }
    }
}
