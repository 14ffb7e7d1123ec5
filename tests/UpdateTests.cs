/*
 * Tests of the running service's update path against a local update server, started from a Python
 * script with a chosen version. Each test picks a free loopback port, points the UpdateConfig
 * setting at it through the HTTP API and has it saved, then runs the check, details or download
 * requests. A finally block kills the server and puts back the previous UpdateConfig. The expected
 * JSON pairs version 1.0.0 on the service side with the version served.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using RaptorCommon;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class UpdateTests
    {
        private readonly ServiceFixture _service;

        public UpdateTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// Against the update server stand-in, a newer version is offered, its zip URL
        /// saved and its details given; the same version is current and has no update details; a
        /// server that is down gives its error.
        /// </summary>
        [Fact]
        public void UpdateCheckAndDetails()
        {
            int port = FreePort();
            // The setting points at the version file on the chosen port before the server is
            // started.
            string original = SetUpdateConfig("http://127.0.0.1:" + port + "/wlpc_vers.xml");
            Process server = StartStandIn(port, "1.0.1");
            try
            {
                // A newer served version gives a two-item array: the current version, then the
                // offered one.
                Assert.Equal("[\"1.0.0\",\"1.0.1\"]", _service.Http.GetStringAsync("/api/v1/weblinkpcupdatecheck").Result);
                // The check also writes the zip URL, on the same host and port, into
                // ServerConfig.xml.
                Assert.Contains("<UpdateURL>http://127.0.0.1:" + port + "/WebLinkPCUpdate.zip</UpdateURL>",
                    File.ReadAllText(Path.Combine(ConfigManager.GetProgramDataPath(), "ServerConfig.xml")));
                // The details give the current version and the release note text served for 1.0.1.
                Assert.Equal("[\"1.0.0\",\"Stand-in update 1.0.1.\"]", _service.Http.GetStringAsync("/api/v1/getupdatedetails").Result);
                Stop(server);
                server = StartStandIn(port, "1.0.0");
                // Once the served version equals the current one, the check reports current, and
                // the details give the failure text with an empty second item.
                Assert.Equal("[\"Update not available\",\"current\",\"1.0.0\"]", _service.Http.GetStringAsync("/api/v1/weblinkpcupdatecheck").Result);
                Assert.Equal("[\"Update failed.\",\"\"]", _service.Http.GetStringAsync("/api/v1/getupdatedetails").Result);
                Stop(server);
                // With the server down, only the presence of the error text in the second item is
                // checked, not its wording.
                JArray down = JArray.Parse(_service.Http.GetStringAsync("/api/v1/weblinkpcupdatecheck").Result);
                Assert.Equal(2, down.Count);
                Assert.Equal("Update not available", (string)down[0]);
                Assert.NotEmpty((string)down[1]);
            }
            finally
            {
                // Stop checks HasExited first, so killing a server that the try block already
                // stopped does not throw.
                Stop(server);
                SetUpdateConfig(original);
            }
        }

        /// <summary>
        /// The update downloads the zip, tells websocket clients of the download and the
        /// unzip, leaves the installer and response file in the temp folder and hands the launch
        /// package to the tray link.
        /// </summary>
        [Fact]
        public void UpdateDownloadsUnzipsAndLaunches()
        {
            string temp = Path.GetTempPath();
            // Old copies are deleted so that the later asserts prove this update wrote the files.
            File.Delete(temp + "WebLinkPCSetup.exe");
            File.Delete(temp + "setup.iss");
            int port = FreePort();
            string original = SetUpdateConfig("http://127.0.0.1:" + port + "/wlpc_vers.xml");
            Process server = StartStandIn(port, "1.0.1");
            try
            {
                using (var socket = new SocketClient())
                {
                    // The check runs first so that the service has the zip URL stored before the
                    // update request.
                    _service.Http.GetStringAsync("/api/v1/weblinkpcupdatecheck").Wait();
                    Assert.Equal(HttpStatusCode.OK, _service.Http.GetAsync("/api/v1/weblinkpcupdate").Result.StatusCode);
                    // Next drops the messages in between, so Download Complete must come before
                    // Unzipping File.
                    socket.Next("\"Download Complete\"");
                    socket.Next("\"Unzipping File\"");
                }
                // No tray app is connected in the test run, so the handoff is observed through
                // this log line; the temp folder fills both directory fields.
                string launch = "No tray app connected, not sent: LaunchInstaller " + temp + "^" + temp + "^WebLinkPCSetup.exe^/s^UpdateInstall";
                // Waits up to 10 seconds, because the launch can come after the websocket
                // messages.
                Assert.True(SpinWait.SpinUntil(() => _service.Log.GetEvents().Any(e => e.RenderedMessage == launch), 10000));
                Assert.Equal("Stand-in installer: a text file, packed into the update zip as WebLinkPCSetup.exe.\n", File.ReadAllText(temp + "WebLinkPCSetup.exe"));
                Assert.True(File.Exists(temp + "setup.iss"));
            }
            finally
            {
                Stop(server);
                SetUpdateConfig(original);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Stop(Process server)
        {
            if (!server.HasExited)
                server.Kill();
            server.WaitForExit();
        }

        private static Process StartStandIn(int port, string version)
        {
            // The path climbs four folders from the test output directory to reach
            // stubs/UpdateServer.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "UpdateServer", "serve.py");
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " " + version)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the script's first output line, so requests are made only after it has
            // written that line.
            server.StandardOutput.ReadLine();
            return server;
        }

        /// <summary>
        /// Sets UpdateConfig and saves the config as the program does when the exit mode is set;
        /// returns the value it had.
        /// </summary>
        private string SetUpdateConfig(string url)
        {
            // The current value is read from the server config JSON so that it can be returned and
            // restored.
            string original = (string)JObject.Parse(_service.Http.GetStringAsync("/api/v1/serverconfig").Result)["UpdateConfig"];
            _service.Send("PUT", "/api/v1/setserverparam", new JObject { ["paramName"] = "UpdateConfig", ["paramValue"] = url }.ToString());
            // Putting the exit mode back unchanged is what saves the config, so the new
            // UpdateConfig reaches ServerConfig.xml.
            string mode = (string)JObject.Parse(_service.Http.GetStringAsync("/api/v1/exitmode").Result)["mode"];
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/exitmode/" + mode).StatusCode);
            return original;
        }
    }
}
