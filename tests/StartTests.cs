/*
 * End-to-end test that runs the built WebLinkPCServer.exe under mono-service as a separate process
 * with the MockDevice config. It polls the status endpoint until the server answers, then checks
 * the home page, the reader list and the websocket greeting. Finally it sends SIGTERM to the
 * process id in the lock file and waits for a Shutdown message on the socket and for the process
 * to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Tests
{
    public class StartTests : IDisposable
    {
        private readonly KeptConfig _config = new KeptConfig();

        public void Dispose() { _config.Dispose(); }

        /// <summary>
        /// The README's start under mono-service serves the API and the simulated scanners,
        /// greets websocket clients, and on SIGTERM tells them it shuts down and exits.
        /// </summary>
        [Fact]
        public void ServiceStartsServesAndStopsOnSigterm()
        {
            ServiceFixture.WriteConfig("<Debug>MockDevice</Debug>");
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string lockFile = Path.Combine(Path.GetTempPath(), "weblinkpc-test.lock");
            // Removing the old lock file means the process id read later can only come from this
            // start.
            File.Delete(lockFile);
            var start = new ProcessStartInfo("mono-service", "--debug -l:" + lockFile + " WebLinkPCServer.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            using (var http = new HttpClient { BaseAddress = new Uri(ServiceFixture.Url) })
            {
                // Output is redirected and drained asynchronously with an empty handler, so the
                // child never blocks on a full pipe.
                process.OutputDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                string status = null;
                // Up to 60 tries 500 ms apart, about 30 seconds, ignoring errors while the server
                // starts; if it never answers, status stays null and the Contains assert fails.
                for (int i = 0; i < 60 && status == null; i++)
                {
                    Thread.Sleep(500);
                    try { status = http.GetStringAsync("/api/v1/checkserverstatus").Result; } catch (Exception) { }
                }
                Assert.Contains("\"ZebraController\":true", status);
                Assert.Contains("<a href=\"/WebLink\"", http.GetStringAsync("/").Result);
                string readers = http.GetStringAsync("/api/v1/readers").Result;
                Assert.Contains("\"serialnumber\":\"1234002\"", readers);
                Assert.Contains("\"model\":\"FLB3678-C100F3WW\"", readers);

                using (var socket = new SocketClient())
                {
                    Assert.Equal("Server Status: OK", socket.Next("Server Status"));
                    // mono-service writes the service's process id into the file given with -l.
                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                    Assert.Contains("Shutdown", socket.Next("Shutdown"));
                }
                Assert.True(process.WaitForExit(20000));
            }
        }
    }
}
