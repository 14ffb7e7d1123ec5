/*
 * Runs end-to-end checks of the reader service's command endpoints, websocket commands and tray
 * pipe through a shared ServiceFixture. Each test drives the service over HTTP, the websocket or
 * the pipe, then asserts on responses, on the service log text and on server state read directly
 * or through reflection. Later log assertions depend on earlier requests having been logged. State
 * changed for one test (exit modes, an attribute's value list, loaded release parts) is set back
 * within the same test where the test restores it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using RaptorCommon;
using RaptorPipes;
using RaptorService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Classes in the same xUnit collection run one at a time and receive the same fixture
    /// instance, so the running service, its log and any server state changed here are visible to
    /// the other tests.
    /// </summary>
    [Collection("service")]
    public class CommandTests
    {
        private readonly ServiceFixture _service;

        public CommandTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the wall-clock deadline passes, then
        /// asserts one last evaluation. A condition that turns true right at the deadline still
        /// passes, and a timeout fails as an ordinary assertion. The default 10 seconds allows
        /// about 200 polls.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// An uploaded firmware file named for the DS3608 goes to that reader (the device
        /// refuses the opcode), an unknown serial is reported false, a package file that cannot
        /// be extracted is not sent; release and abort reach the device too.
        /// </summary>
        [Fact]
        public void FirmwareUpdateReleaseAndAbort()
        {
            var form = new MultipartFormDataContent();
            // The serials go in one comma-separated form field. 9999999 matches no reader and is
            // expected to come back false.
            form.Add(new StringContent("1234003,9999999"), "readers");
            form.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "firmware", "PAADJC06S00-002-R00.DAT");
            HttpResponseMessage update = _service.Http.PostAsync("/api/v1/updatereaders", form).Result;
            Assert.Equal(HttpStatusCode.OK, update.StatusCode);
            // The body is a JSON string whose content is the JSON array, so it is parsed twice:
            // JToken.Parse yields the string, and JArray.Parse reads the array from it.
            var status = JArray.Parse((string)JToken.Parse(_service.Text(update)));
            Assert.Equal("1234003", (string)status[0]["reader_sn"]);
            Assert.False((bool)status[0]["status"]);
            Assert.Equal("9999999", (string)status[1]["reader_sn"]);
            Assert.False((bool)status[1]["status"]);
            // This is a regex. The ".*" stands for whatever folder the service stored the upload
            // in, and id 3 is the scanner id the log gives reader 1234003.
            Assert.Matches("Updating firmware id: 3, file: .*PAADJC06S00-002-R00.DAT", _service.LogText());
            Assert.Contains("opcode 5016", _service.LogText());

            // The archive must be disposed before zip.ToArray, because disposing writes the zip's
            // central directory. leaveOpen true keeps the MemoryStream usable afterwards. The
            // single entry is created and never written, so it is empty.
            var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
                archive.CreateEntry("sub/PAADJC06S00-002-R00.DAT");
            form = new MultipartFormDataContent();
            form.Add(new StringContent("1234003"), "readers");
            form.Add(new ByteArrayContent(zip.ToArray()), "firmware", "package.zip");
            Assert.False((bool)JArray.Parse((string)JToken.Parse(_service.Text(_service.Http.PostAsync("/api/v1/updatereaders", form).Result)))[0]["status"]);
            // The first upload logged a path without the sub folder. This regex only matches a
            // logged path to the archive entry, so it tells the two uploads apart.
            Assert.DoesNotMatch("Updating firmware id: 3, file: .*/sub/PAADJC06S00-002-R00.DAT", _service.LogText());

            HttpResponseMessage release = _service.Send("POST", "/api/v1/updaterelease", "{\"readers\": [\"1234004\"]}");
            // The response is again a JSON string holding the array, and its text is compared
            // exactly.
            Assert.Equal("[{\"reader_sn\":\"1234004\",\"status\":false}]", (string)JToken.Parse(_service.Text(release)));

            HttpResponseMessage abort = _service.Send("PUT", "/api/v1/abortupdate/1234002");
            // Unlike updatereaders and updaterelease, abort answers with a plain JSON object, not
            // one wrapped in a string.
            Assert.Equal("{\"status\":false,\"message\":\"Failure\"}", _service.Text(abort));
            Assert.Contains("opcode 2001", _service.LogText());
        }

        /// <summary>
        /// Release firmware: each reader gets the newest release file of its own model, whatever
        /// order the files are found in.
        /// </summary>
        [Fact]
        public void ReleaseFirmwareIsChosenPerModel()
        {
            // Reaches private fields by name. If either field is renamed, GetField returns null
            // and the test fails with a NullReferenceException instead of an assertion.
            object devices = typeof(RaptorServer).GetField("_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_service.Server);
            var parts = (PartList)devices.GetType().GetField("_releaseParts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(devices);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Three releases of one model are loaded in the order R05, R03, R07, so the newest is
            // neither the first nor the last loaded. The fourth file belongs to the other model.
            string[] files = { "PAADSC49S00-001-R05.DAT", "PAADSC49S00-001-R03.DAT", "PAADSC49S00-001-R07.DAT", "PAADJC06S00-001-R01.DAT" };
            foreach (string name in files)
            {
                Directory.CreateDirectory(Path.Combine(dir, name));
                File.WriteAllText(Path.Combine(dir, name, name), "");
                // Each file sits in its own folder named after the file inside a fresh temp
                // folder, and each folder is loaded separately.
                parts.LoadParts(Path.Combine(dir, name), false);
            }
            try
            {
                _service.Send("POST", "/api/v1/updaterelease", "{\"readers\": [\"1234003\", \"1234004\"]}");
                // Reader 1234003 (id 3) must get the only file of its model, and 1234004 (id 4)
                // must get R07.
                Assert.Contains("Updating firmware id: 3, file: " + Path.Combine(dir, files[3], files[3]), _service.LogText());
                Assert.Contains("Updating firmware id: 4, file: " + Path.Combine(dir, files[2], files[2]), _service.LogText());
            }
            finally
            {
                // Runs even when an assertion fails, so the temp folders are always deleted;
                // Delete with true also removes the per-file folders.
                parts.LoadParts(dir);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A listed command is sent to the reader; an unlisted or non-numeric one is refused.
        /// </summary>
        [Fact]
        public void BasicCommandListedOnly()
        {
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/basiccommand/1234004?command=2018").StatusCode);
            Assert.Contains("Command: SNAPI_ATTR_EXECUTE_DEVICE_BEEP  id: 4", _service.LogText());
            Assert.Contains("opcode 2018", _service.LogText());
            // 2011 is numeric but not on the list, and "beep" is not a number; both must give 400.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send("PUT", "/api/v1/basiccommand/1234004?command=2011").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send("PUT", "/api/v1/basiccommand/1234004?command=beep").StatusCode);
        }

        private string Decode(string url)
        {
            // Only the path and query of the returned absolute URL are requested, so the call goes
            // through the test client's own base address.
            HttpResponseMessage image = _service.Http.GetAsync(new Uri(url).PathAndQuery).Result;
            Assert.Equal("image/jpeg", image.Content.Headers.ContentType.MediaType);
            using (var bitmap = new Bitmap(image.Content.ReadAsStreamAsync().Result))
                return new ZXing.BarcodeReader().Decode(bitmap)?.Text;
        }

        /// <summary>
        /// A programming barcode from a code or from attributes (a true value also for an
        /// attribute with no list of values) is served as a JPEG that decodes to the encoded
        /// string; an unknown tag is not found.
        /// </summary>
        [Fact]
        public void ProgrammingBarcodes()
        {
            string url = _service.Text(_service.Send("PUT", "/api/v1/bc", "{\"code\": \"N00EB01\"}"));
            Assert.Matches("^http://localhost:8090/api/v1/bci/[A-Za-z0-9]{12}$", url);
            Assert.Equal("N00EB01", Decode(url));

            // Two attributes are encoded into one barcode string, compared against the expected
            // text.
            url = _service.Text(_service.Send("PUT", "/api/v1/bc", "{\"attributes\": [{\"id\": \"235\", \"value\": \"Data Suffix1\"}, {\"id\": \"105\", \"value\": \"13\"}]}"));
            Assert.Equal("N00EB010690D", Decode(url));

            var attribute = _service.Server.zebraAttributes.Find(a => a.ID == "94");
            var values = attribute.En;
            // Removes the value list of attribute 94 so the request takes the path for an
            // attribute with no list of values. The list is restored before the decode assertion,
            // so a failed decode does not leave the shared attribute changed.
            attribute.En = null;
            url = _service.Text(_service.Send("PUT", "/api/v1/bc", "{\"attributes\": [{\"id\": \"94\", \"value\": \"true\"}]}"));
            attribute.En = values;
            Assert.Equal("N005E1", Decode(url));

            // The key has the same 12-character form as real keys, so the 404 comes from the key
            // lookup and not from a route mismatch.
            Assert.Equal(HttpStatusCode.NotFound, _service.Http.GetAsync("/api/v1/bci/AAAAAAAAAAAA").Result.StatusCode);
        }

        private string Type(string serial)
        {
            HttpResponseMessage reader = _service.Http.GetAsync("/api/v1/reader/" + serial).Result;
            // A non-success status gives null instead of an exception, so WaitFor keeps polling
            // until the reader reports the expected type.
            return reader.IsSuccessStatusCode ? (string)JObject.Parse(_service.Text(reader))["type"] : null;
        }

        /// <summary>
        /// The greeting, enablesnapi, attribute 206, a basic command by scanner id, z commands
        /// and runview over the websocket; when the last socket closes the readers go back to their
        /// exit mode (1234003 to USBOPOS, 1234004 stays in SNAPI, the cradle's mode switch first
        /// clears attribute 201 on its reader), and enablesnapi forces SNAPI again.
        /// </summary>
        [Fact]
        public void WebsocketCommands()
        {
            // These exit modes only apply once the last websocket closes, which the checks after
            // the using block wait for.
            _service.Send("PUT", "/api/v1/exitmode/1234003/USBOPOS");
            _service.Send("PUT", "/api/v1/exitmode/1234004/SNAPI");
            _service.Send("PUT", "/api/v1/exitmode/1234001/USBHIDKB");
            using (var socket = new SocketClient())
            {
                Assert.Equal("Server Status: OK", socket.Next("Server Status"));
                socket.Send("enablesnapi");
                Assert.Equal("enablesnapi handled", socket.Next("enablesnapi"));

                // The format is attribute, scanner id, then an optional value. "?" asks for the
                // attribute's description, a value sets it, and no value reads it back.
                socket.Send("206 ?");
                Assert.Contains("Scanner Name  id: 206", socket.Next("206"));
                socket.Send("206 4 Front");
                Assert.Equal("Success", socket.Next("Success"));
                socket.Send("206 4");
                Assert.Equal("Front", socket.Next("Front"));
                socket.Send("206 4 Scanner");
                Assert.Equal("Success", socket.Next("Success"));
                // The socket reports an error, yet the log shows the beep command still went to
                // scanner id 3.
                socket.Send("snapi_attr_execute_device_beep 3");
                Assert.Equal("Error.", socket.Next("Error"));
                Assert.Contains("Command: SNAPI_ATTR_EXECUTE_DEVICE_BEEP  id: 3", _service.LogText());
                // With a space after z the command is parsed and sent, answering Failure; "z5001"
                // without the space is rejected as incorrect usage.
                socket.Send("z 5001 3");
                Assert.Equal("Failure", socket.Next("Failure"));
                socket.Send("z5001 3");
                Assert.Equal("Incorrect usage.", socket.Next("usage"));

                // Run view is requested for serial 1234002, and its effect is checked on the state
                // of the scanner found as 1234001. WaitFor covers the delay before the state
                // changes.
                socket.Send("runview enable 1234002");
                WaitFor(() => _service.Server.FindScannerBySerialNumber("1234001").device_state.run_view_active);
                socket.Send("runview disable 1234002");
                WaitFor(() => !_service.Server.FindScannerBySerialNumber("1234001").device_state.run_view_active);
            }
            // Disposing the socket closed the last websocket, so each reader should move to its
            // exit mode set at 829–830.
            WaitFor(() => Type("1234003") == "USBOPOS");
            WaitFor(() => Type("1234004") == "SNAPI");
            Assert.Contains("Store Attributes 201 to 0 for scanner: 2", _service.LogText());

            _service.Send("PUT", "/api/v1/exitmode/1234003/SNAPI");
            using (var socket = new SocketClient())
            {
                // 1234003 was left in USBOPOS above, and enablesnapi must switch it to SNAPI while
                // the socket is still open.
                socket.Send("enablesnapi");
                Assert.Equal("enablesnapi handled", socket.Next("enablesnapi"));
                WaitFor(() => Type("1234003") == "SNAPI");
            }
        }

        /// <summary>
        /// The image test pulls the trigger, logs each capture once the barcode and image
        /// events arrive, and stops; the dev test point sends a launch package with no tray.
        /// </summary>
        [Fact]
        public void ImageTestStartsAndStops()
        {
            string file = Path.Combine(ConfigManager.GetProductFilePath(), "image_test.log");
            // Deleting first means the later check sees only this run's log. File.Delete does not
            // throw when the file is missing.
            File.Delete(file);
            string scan = TestDevice.ScannerXml("1234003");
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/imagetest/1234003", "{\"value\": \"mscandebug\"}").StatusCode);
            WaitFor(() => _service.LogText().Contains("Command: PULL_TRIGGER  id: 3"));
            Assert.True(_service.Server.FindScannerBySerialNumber("1234003").device_state.auto_image_capture);
            // The barcode event comes first, then the image event; 0xFF 0xD8 is the JPEG
            // start-of-image marker. The same scanner XML is the payload of both.
            _service.Device.RaiseBarcode(scan);
            _service.Device.RaiseImage(1, 1, new byte[] { 0xFF, 0xD8 }, scan);
            WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains("captured"));
            // A second capture pair is raised before the test is stopped; nothing about it is
            // asserted.
            _service.Device.RaiseBarcode(scan);
            _service.Device.RaiseImage(1, 1, new byte[] { 0xFF, 0xD8 }, scan);
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/stopimagetest").StatusCode);
            // Capture mode for 1234003 is turned off over the API; the response is not checked.
            _service.Send("PUT", "/api/v1/capturemode/1234003", "{\"capturemode\": false}");

            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/devtestpoint").StatusCode);
            Assert.Contains("not sent: LaunchInstaller", _service.LogText());
        }

        /// <summary>
        /// The shared library's tray command reaches the service, which has no tray to ask.
        /// </summary>
        [Fact]
        public void TrayCommandReachesService()
        {
            // Sent through the shared pipe library, then found in the service log by polling,
            // because delivery is not immediate.
            TrayCommand.SendMessage(PipeCommands.GetStatus, "from library");
            WaitFor(() => _service.LogText().Contains("Tray Command: GetStatus from library"));
        }
    }
}
