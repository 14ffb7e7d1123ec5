// A stand-in for the Fleck websocket library, written for this project because no registry serves it.
// One connection: the handlers the project sets, bridged to a WebSocketSharp session.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
    }

    public interface IWebSocketConnectionInfo
    {
        int ClientPort { get; }
    }

    internal class WebSocketConnectionInfo : IWebSocketConnectionInfo
    {
        public int ClientPort { get; set; }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        readonly Session _session;

        public WebSocketConnection(Session session, Action<IWebSocketConnection> config)
        {
            _session = session;
            session.Owner = this;
            config(this);
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public Action<Exception> OnError { get; set; } = ex => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; private set; }

        public void Send(string message)
        {
            if (_session.State != WebSocketState.Open)
            {
                FleckLog.Log(LogLevel.Warn, "Data sent while closing or after close. Ignoring.");
                return;
            }
            _session.SendText(message);
        }

        internal void Opened(int clientPort)
        {
            ConnectionInfo = new WebSocketConnectionInfo { ClientPort = clientPort };
            OnOpen();
        }
    }

    // WebSocketSharp makes one of these per session and calls its overrides; each hands on to the
    // handler the project set on the connection.
    internal class Session : WebSocketBehavior
    {
        internal WebSocketConnection Owner;

        internal void SendText(string message) => Send(message);

        protected override void OnOpen() => Owner.Opened(Context.UserEndPoint.Port);

        protected override void OnClose(CloseEventArgs e) => Owner.OnClose();

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText) Owner.OnMessage(e.Data);
        }

        protected override void OnError(ErrorEventArgs e) => Owner.OnError(e.Exception ?? new Exception(e.Message));
    }
}
