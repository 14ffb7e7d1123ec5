/*
 * Hosts two Fleck WebSocket servers on the loopback address, one on the command port and one on
 * the data port, and turns their socket callbacks into .NET events for connect, disconnect,
 * incoming message and the moment no client is left. Each server keeps its own list of open
 * connections, guarded by a lock on that list. Outgoing traffic goes only through the command
 * server: Send picks one client by its remote port, while SendAll broadcasts. A single-client
 * event is serialized with Newtonsoft JSON, a broadcast event with DataContractJsonSerializer.
 */
using Fleck;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using static RaptorCommon.ConfigManager;

namespace RaptorService
{
	public class WebsocketMessageEventArgs : EventArgs
	{
		public string message;
		public int port;

		public WebsocketMessageEventArgs(string m, int p)
		{
			message = m;
			port = p;
		}
	}

	public class WebsocketConnectionEventAgs : EventArgs
	{
		public int port;

		public WebsocketConnectionEventAgs(int p)
		{
			port = p;
		}
	}

	public class RaptorWebSocketController : IDisposable, IWebSocketSender
	{
		public const int CMD_PORT = 50501;
		public const int DATA_PORT = 50502;
		public const string WS_ADDR = "ws://127.0.0.1:";
		static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Static, so shared by every instance; each construction replaces both, and one stays null
		/// if its server failed to start.
		/// </summary>
		public static MyWebSocketServer WsCmdServer { get; private set; }
		public static MyWebSocketServer WsDataServer { get; private set; }

		public event WebsocketMessageEventHandler IncomingMessage;
		public event WebsocketConnectionEventHandler SocketConnect;
		public event WebsocketConnectionEventHandler SocketDisconnect;
		public event EventHandler AllSocketsDisconnected;

		/// <summary>
		/// True while at least one client is connected on either port.
		/// </summary>
		public bool IsConnected { get { return _connectionCount > 0; } }
		private int _connectionCount = 0;

		/// <summary>
		/// Constructor 
		/// </summary>
		public RaptorWebSocketController()
		{
			// Routes Fleck's own log into log4net with a "Fleck: " prefix; debug messages are
			// dropped, and any level other than error, warn or debug is logged as info.
			FleckLog.LogAction = (level, message, ex) =>
			{
				switch (level)
				{
					case LogLevel.Error:
						_logger.Error("Fleck: " + message, ex); break;
					case LogLevel.Warn:
						_logger.Warn("Fleck: " + message, ex); break;
					case LogLevel.Debug:
						break;
					default:
						_logger.Info("Fleck: " + message, ex); break;
				}
			};

			#region RAPTOR WebSocket Server Setup

			WsCmdServer = CreateWebSocketServer(CMD_PORT);
			WsDataServer = CreateWebSocketServer(DATA_PORT);

			#endregion RAPTOR WebSocket Server Setup
		}


		private MyWebSocketServer CreateWebSocketServer(int port)
		{
			MyWebSocketServer server;
			try
			{
				server = new MyWebSocketServer(WS_ADDR + port);
				server.RestartAfterListenError = true;
				server.Start(socket =>
				{
					socket.OnOpen = () =>
					{
						_logger.Info(port + " Open");
						// One count covers both servers, so AllSocketsDisconnected fires only once
						// neither port has a client left. The two servers' threads change the count
						// and the lists, so both are changed atomically or under the list's lock.
						Interlocked.Increment(ref _connectionCount);
						lock (server.AllSockets) server.AllSockets.Add(socket);
						SocketConnect?.Invoke(this, new WebsocketConnectionEventAgs(socket.ConnectionInfo.ClientPort));
					};
					socket.OnClose = () =>
					{
						_logger.Info(port + " Close");
						// Decrement returns the new value, so the close that takes the count to
						// zero is the one that raises AllSocketsDisconnected.
						int remaining = Interlocked.Decrement(ref _connectionCount);
						SocketDisconnect?.Invoke(this, new WebsocketConnectionEventAgs(socket.ConnectionInfo.ClientPort));
						if (remaining == 0)
						{
							AllSocketsDisconnected?.Invoke(this, new EventArgs());
						}
						// Removal happens after the events are raised, so while SocketDisconnect
						// handlers run the socket is still in the list.
						lock (server.AllSockets) server.AllSockets.Remove(socket);
					};
					socket.OnMessage = message =>
					{
						_logger.Info(message);
						// The client's remote port is what identifies it; handlers pass it back to
						// Send to answer that same client.
						int clientPort = socket.ConnectionInfo.ClientPort;
						IncomingMessage?.Invoke(this, new WebsocketMessageEventArgs(message, clientPort));
					};
					socket.OnError = error =>
					{
						_logger.Error(port + " error " + error);
					};
				});
			}
			catch (Exception ex)
			{
                _logger.Error("Failed to create websocket server: " + ex.Message);
                server = null;
			}

			return server;
		}

		/// <summary>
		/// Dispose
		/// </summary>
		public void Dispose()
		{
			if (WsCmdServer != null) WsCmdServer.Dispose();
			if (WsDataServer != null) WsDataServer.Dispose();
		}

		public void Send(WebsocketEventData wse, int port)
		{
			var message = JsonConvert.SerializeObject(wse);

			this.Send(message, port);
		}

		/// <summary>
		/// Finds the command-server client whose remote port equals port; if the server is null or
		/// nothing matches, the message is dropped without error. Clients on the data port are
		/// never reached by this method.
		/// </summary>
		public void Send(string message, int port)
		{
			if (WsCmdServer == null) return;

            IWebSocketConnection socket;
            lock (WsCmdServer.AllSockets) socket = WsCmdServer.AllSockets.Find(e => e.ConnectionInfo.ClientPort == port);
            socket?.Send(message);
		}

		public void SendAll(string message)
		{
			if (WsCmdServer == null) return;
			WsCmdServer.SendAll(message);
		}
		/// <summary>
		/// Serializes with the data-contract serializer, so only DataMember fields are written; the
		/// stream is handed over whole and decoded by MyWebSocketServer.SendAll.
		/// </summary>
		public void SendAll(WebsocketEventData wse)
		{
			if (WsCmdServer == null) return;
			var serializer = new DataContractJsonSerializer(wse.GetType());
			_logger.Info(string.Format("Sending WebSocketEvent: {0}", wse));
			var stream = new MemoryStream();
			serializer.WriteObject(stream, wse);

			WsCmdServer.SendAll(stream);
		}
	}


	/// <summary>
	/// Fleck server that adds a public list of open connections, filled and emptied by
	/// RaptorWebSocketController's callbacks; the code here reads and changes it only under a lock
	/// on the list itself.
	/// </summary>
	public class MyWebSocketServer : WebSocketServer
	{
		static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public List<IWebSocketConnection> AllSockets;
		public MyWebSocketServer(string location) : base(location)
		{
			AllSockets = new List<IWebSocketConnection>();
		}
		public MyWebSocketServer(int port, string location) : base(port, location)
		{
			AllSockets = new List<IWebSocketConnection>();
		}

		public void SendAll(MemoryStream message)
		{
			// GetBuffer returns the whole buffer, which can be longer than the data written, so
			// the trailing zero bytes are trimmed; the list is copied under its lock so it can
			// change while sending.
			Sockets().ForEach(s => s.Send(System.Text.Encoding.UTF8.GetString(message.GetBuffer()).TrimEnd('\0')));
		}

		public void SendAll(string message)
		{
			Sockets().ForEach(s => s.Send(message));
		}

		private List<IWebSocketConnection> Sockets()
		{
			lock (AllSockets) return AllSockets.ToList();
		}

	}
}
