/*
 * Shared setup for the service tests. ServiceFixture runs the service's OnStart in-process with a
 * scanner double, then gives tests an HTTP client, a log capture and config writing; xUnit builds
 * one for the "service" collection and disposes it after that collection's last test. KeptConfig
 * snapshots and restores ServerConfig.xml, SocketClient collects websocket messages from the
 * command server, and TestDevice forwards driver calls to MockDevice and adds methods that raise
 * the driver's events. The constructor order matters: logging is attached, the config written and
 * the device injected before Start runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using CoreScanner;
using log4net.Appender;
using RaptorCommon;
using RaptorService;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program started as the service starts, on the simulated scanners, with a device double
    /// that can raise the driver's events.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Port 8090 is the default ServerPort, and the config the fixture writes does not set a
        /// port.
        /// </summary>
        public const string Url = "http://localhost:8090";
        public readonly TestDevice Device;
        /// <summary>
        /// Configured as the appender of the service assembly's log repository, it buffers every
        /// event so tests can search the rendered messages.
        /// </summary>
        public readonly MemoryAppender Log = new MemoryAppender();
        /// <summary>
        /// BaseAddress lets tests pass only paths, and each single request is bounded at 90
        /// seconds.
        /// </summary>
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(90) };
        /// <summary>
        /// A subclass, so that the protected OnStart and OnStop can be called directly.
        /// </summary>
        private readonly TestService _service = new TestService();
        /// <summary>
        /// The snapshot is taken as a field initializer, before the constructor body overwrites the
        /// config.
        /// </summary>
        private readonly KeptConfig _config = new KeptConfig();

        public ServiceFixture()
        {
            // If a step fails, the snapshot is restored here: a constructor that throws leaves no
            // object for anyone to dispose.
            try
            {
                log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(RaptorServer).Assembly), Log);
                // ResetDelay 200 replaces the default of 1000 for the tests.
                WriteConfig("<Debug>MockDevice</Debug><ResetDelay>200</ResetDelay>");
                Device = new TestDevice();
                // The double is written into the service's private _scanner field before Start, so
                // Start finds it already set.
                typeof(global::RaptorService.RaptorService).GetField("_scanner", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_service, Device);
                _service.Start();
            }
            catch
            {
                _config.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Replaces the whole file with just the given elements inside ConfigInfo. Elements that
        /// are left out get their defaults on load, as the config test shows.
        /// </summary>
        public static void WriteConfig(string elements)
        {
            Directory.CreateDirectory(ConfigManager.GetProgramDataPath());
            File.WriteAllText(Path.Combine(ConfigManager.GetProgramDataPath(), "ServerConfig.xml"),
                "<?xml version=\"1.0\"?><ConfigInfo>" + elements + "</ConfigInfo>");
        }

        /// <summary>
        /// The service's log since it started, one line per event.
        /// </summary>
        public string LogText()
        {
            // RenderedMessage is the formatted message text without level or timestamp, so tests
            // can compare it exactly.
            return string.Join("\n", Array.ConvertAll(Log.GetEvents(), e => e.RenderedMessage));
        }

        /// <summary>
        /// Fetched from the service's static accessor on each read, not cached.
        /// </summary>
        public RaptorServer Server { get { return global::RaptorService.RaptorService.GetController(); } }

        public HttpResponseMessage Send(string method, string path, string json = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            // Every request carries a JSON content type, with an empty body when no JSON is given.
            request.Content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
            // Blocks on the task with .Result, because the tests are synchronous.
            return Http.SendAsync(request).Result;
        }

        public string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // The finally block restores the config even if stopping the service or disposing the
            // client throws.
            try
            {
                _service.Stop();
                Http.Dispose();
            }
            finally
            {
                _config.Dispose();
            }
        }

        private class TestService : global::RaptorService.RaptorService
        {
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }
    }

    /// <summary>
    /// Puts back the ServerConfig.xml that was in the program data folder when it was made, or
    /// removes the file when there was none.
    /// </summary>
    public class KeptConfig : IDisposable
    {
        /// <summary>
        /// Static, so the path is resolved once and shared by every instance.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(ConfigManager.GetProgramDataPath(), "ServerConfig.xml");
        /// <summary>
        /// Null means there was no file, which Dispose turns into deleting the file.
        /// </summary>
        private readonly byte[] _found = File.Exists(ConfigFile) ? File.ReadAllBytes(ConfigFile) : null;

        public void Dispose()
        {
            if (_found == null)
                File.Delete(ConfigFile);
            else
                File.WriteAllBytes(ConfigFile, _found);
        }
    }

    /// <summary>
    /// Test classes marked with this name share one ServiceFixture, and so one running service.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// A websocket client of the command server that keeps every message it receives.
    /// </summary>
    public class SocketClient : IDisposable
    {
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
        /// <summary>
        /// The port is fixed, and Connect runs in the constructor, so the server must already be
        /// listening when a client is made.
        /// </summary>
        private readonly WebSocket _socket = new WebSocket("ws://127.0.0.1:50501");

        public SocketClient()
        {
            // The handler is attached before Connect so that a greeting sent right after
            // connecting is not missed.
            _socket.OnMessage += (s, e) => Messages.Add(e.Data);
            _socket.Connect();
        }

        public void Send(string text) { _socket.Send(text); }

        /// <summary>
        /// The first message, from now on, that contains the text; fails after the timeout.
        /// </summary>
        public string Next(string contains, int seconds = 10)
        {
            string message;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Messages that do not match are taken and dropped, so a later Next never sees them.
            // The remaining wait is recomputed on each pass and clamped at zero, which makes
            // TryTake return at once after the deadline.
            while (Messages.TryTake(out message, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                if (message.Contains(contains))
                    return message;
            }
            throw new Xunit.Sdk.XunitException("No websocket message containing: " + contains);
        }

        public void Dispose() { _socket.Close(); }
    }

    /// <summary>
    /// The project's MockDevice, with the driver's events raised as a test asks.
    /// </summary>
    public class TestDevice : CCoreScanner
    {
        /// <summary>
        /// Every driver call below is forwarded to this instance, and the PNPEvent handlers are
        /// attached to it.
        /// </summary>
        public readonly MockDevice Mock = new MockDevice();

        /// <summary>
        /// PNPEvent handlers go to the MockDevice, so its own plug-and-play events reach the
        /// service. The other events fire only through the Raise methods.
        /// </summary>
        public event _ICoreScannerEvents_PNPEventEventHandler PNPEvent { add { Mock.PNPEvent += value; } remove { Mock.PNPEvent -= value; } }
        public event _ICoreScannerEvents_ImageEventEventHandler ImageEvent;
        public event _ICoreScannerEvents_VideoEventEventHandler VideoEvent;
        public event _ICoreScannerEvents_BarcodeEventEventHandler BarcodeEvent;
        public event _ICoreScannerEvents_CommandResponseEventEventHandler CommandResponseEvent;
        public event _ICoreScannerEvents_ScanRMDEventEventHandler ScanRMDEvent;
        public event _ICoreScannerEvents_IOEventEventHandler IOEvent;
        public event _ICoreScannerEvents_ScannerNotificationEventEventHandler ScannerNotificationEvent;
        public event _ICoreScannerEvents_BinaryDataEventEventHandler BinaryDataEvent;
        public event _ICoreScannerEvents_ParameterBarcodeEventHandler ParameterBarcode;

        public void Open(int appHandle, Array sfTypes, short lengthOfTypes, out int status) { Mock.Open(appHandle, sfTypes, lengthOfTypes, out status); }
        public void Close(int appHandle, out int status) { Mock.Close(appHandle, out status); }
        public void GetScanners(out short numberOfScanners, Array sfScannerIDList, out string outXML, out int status) { Mock.GetScanners(out numberOfScanners, sfScannerIDList, out outXML, out status); }
        public void ExecCommand(int opcode, ref string inXML, out string outXML, out int status) { Mock.ExecCommand(opcode, ref inXML, out outXML, out status); }
        public void ExecCommandAsync(int opcode, ref string inXML, out int status) { Mock.ExecCommandAsync(opcode, ref inXML, out status); }

        /// <summary>
        /// Builds event XML with scanner ID 1 and an empty GUID; inner is appended inside arg-xml
        /// after the GUID.
        /// </summary>
        public static string ScannerXml(string serial, string model = "DS3608", string inner = "")
        {
            return "<outArgs><scannerID>1</scannerID><arg-xml><modelnumber>" + model + "</modelnumber><serialnumber>" + serial
                + "</serialnumber><GUID></GUID>" + inner + "</arg-xml></outArgs>";
        }

        /// <summary>
        /// The service must have subscribed before any Raise call, because invoking an event that
        /// has no handlers throws NullReferenceException.
        /// </summary>
        public void RaiseBarcode(string xml) { BarcodeEvent(1, ref xml); }
        /// <summary>
        /// The data is boxed into an object because the delegate takes it by ref, and its length is
        /// passed as the size.
        /// </summary>
        public void RaiseImage(short type, short format, byte[] data, string xml) { object o = data; ImageEvent(type, data.Length, format, ref o, ref xml); }
        public void RaiseNotification(short type, string xml) { ScannerNotificationEvent(type, ref xml); }
        public void RaiseCommandResponse(string xml) { CommandResponseEvent(0, ref xml); }
        public void RaiseRMD(short type, string xml) { ScanRMDEvent(type, ref xml); }
        public void RaiseBinary(short format, byte[] data, string xml) { object o = data; BinaryDataEvent(1, data.Length, format, ref o, ref xml); }
    }
}
