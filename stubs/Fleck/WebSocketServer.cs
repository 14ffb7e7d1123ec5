// A stand-in for the Fleck websocket library, written for this project because no registry serves it.
// The server: takes a "ws://host:port[/path]" location and hands the protocol on to WebSocketSharp.
using System;
using System.Net;
using System.Threading;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        readonly WebSocketSharp.Server.WebSocketServer _server;
        readonly string _location, _path;
        bool _logging, _disposed;

        public WebSocketServer(string location) : this(0, location) { }

        /// <summary>Listens on port, or on the location's port when port is 0.</summary>
        public WebSocketServer(int port, string location)
        {
            var uri = new Uri(location);
            _location = location;
            _path = uri.AbsolutePath;
            IPAddress address = uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
            _server = new WebSocketSharp.Server.WebSocketServer(address, port != 0 ? port : uri.Port, false);
            _server.Log.Output = (data, file) => OnLog(data.Level, data.Message);
            _server.Log.Level = WebSocketSharp.LogLevel.Info;
            _logging = true; // WebSocketSharp's notes about the two settings above are not passed on
        }

        /// <summary>When the listener fails, start listening again.</summary>
        public bool RestartAfterListenError { get; set; }

        /// <summary>config is called for each new connection, before it opens, to set its handlers.</summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            _server.AddWebSocketService<Session>(_path, session => new WebSocketConnection(session, config));
            _server.Start();
            FleckLog.Log(LogLevel.Info, "Server started at " + _location);
        }

        void OnLog(WebSocketSharp.LogLevel level, string message)
        {
            if (!_logging) return;
            switch (level)
            {
                case WebSocketSharp.LogLevel.Trace:
                case WebSocketSharp.LogLevel.Debug: FleckLog.Log(LogLevel.Debug, message); break;
                case WebSocketSharp.LogLevel.Info: FleckLog.Log(LogLevel.Info, message); break;
                case WebSocketSharp.LogLevel.Warn: FleckLog.Log(LogLevel.Warn, message); break;
                default:
                    FleckLog.Log(LogLevel.Error, message);
                    // WebSocketSharp logs a listener failure as Fatal and then stops listening.
                    if (level == WebSocketSharp.LogLevel.Fatal && RestartAfterListenError)
                        ThreadPool.QueueUserWorkItem(_ => Restart());
                    break;
            }
        }

        void Restart()
        {
            Thread.Sleep(1000);
            if (_disposed || _server.IsListening) return;
            try
            {
                _server.Start();
                FleckLog.Log(LogLevel.Info, "Listener restarted at " + _location);
            }
            catch (Exception ex)
            {
                FleckLog.Log(LogLevel.Error, "Listener restart failed", ex);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _server.Stop();
        }
    }
}
