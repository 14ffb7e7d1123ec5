using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class ConfigAndAttributeTests
    {
        private readonly ServiceFixture _service;

        public ConfigAndAttributeTests(ServiceFixture service) { _service = service; }

        private JObject Config() { return JObject.Parse(_service.Http.GetStringAsync("/api/v1/serverconfig").Result); }

        private HttpResponseMessage SetParam(string name, string value)
        {
            return _service.Send("PUT", "/api/v1/setserverparam", new JObject { ["paramName"] = name, ["paramValue"] = value }.ToString());
        }

        private JArray Settings(string sn, string ids)
        {
            return JArray.Parse(_service.Http.GetStringAsync("/api/v1/setting/" + sn + "?setting=" + ids).Result);
        }

        /// <summary>
        /// A closing websocket sends every scanner to its exit mode; with exit mode SNAPI the
        /// simulated scanners stay as they are for the tests that follow.
        /// </summary>
        private void KeepScannersWhenSocketCloses()
        {
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/exitmode/1234003/SNAPI").StatusCode);
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/exitmode/1234004/SNAPI").StatusCode);
        }

        /// <summary>
        /// String, bool and int parameters are set by name (an int that does not parse and
        /// an unknown name change nothing), the status reports the controller and port, and a
        /// reset brings the defaults back; the fixture's values are put back afterwards.
        /// </summary>
        [Fact]
        public void ServerConfigParamsStatusAndReset()
        {
            Assert.Equal("MockDevice", (string)Config()["Debug"]);
            Assert.Equal(HttpStatusCode.OK, SetParam("Username", "bob").StatusCode);
            SetParam("TiffToPng", "TRUE");
            SetParam("ResetDelay", "350");
            SetParam("ResetDelay", "soon");
            Assert.Equal(HttpStatusCode.OK, SetParam("NoSuchParam", "1").StatusCode);
            JObject config = Config();
            Assert.Equal("bob", (string)config["Username"]);
            Assert.True((bool)config["TiffToPng"]);
            Assert.Equal(350, (int)config["ResetDelay"]);

            JObject status = JObject.Parse(_service.Http.GetStringAsync("/api/v1/checkserverstatus").Result);
            Assert.True((bool)status["ZebraController"]);
            Assert.Equal("8090", (string)status["ServerPort"]);

            // The reader sentinel keeps the config object it started with.
            SetParam("ResetDelay", "200");
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/resetserverconfig").StatusCode);
            config = Config();
            Assert.Equal("", (string)config["Username"]);
            Assert.False((bool)config["TiffToPng"]);
            Assert.Equal(1000, (int)config["ResetDelay"]);
            Assert.Equal("", (string)config["Debug"]);
            Assert.Equal("8090", (string)config["ServerPort"]);

            SetParam("Debug", "MockDevice");
            SetParam("ResetDelay", "200");
            Assert.Equal(200, (int)Config()["ResetDelay"]);
        }

        /// <summary>
        /// The attribute table read with numeric ids too, read (also without logging), set
        /// one attribute, a batch with an id not in the table left out, values outside the range
        /// or enumeration refused, and the init list with its progress events.
        /// </summary>
        [Fact]
        public void AttributesGetSetBatchAndInit()
        {
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, "[{\"id\": 94, \"title\": \"Transmit No Read Message\"}]");
            System.Collections.Generic.List<RaptorService.ZebraAttribute> table = null;
            RaptorService.RaptorServer.LoadJsonFile(file, ref table);
            System.IO.File.Delete(file);
            Assert.Equal("94", table.Single().ID);

            JArray read = Settings("1234003", "206,534");
            Assert.Equal("534", (string)read[1]["setting"]);
            Assert.Equal("1234003", (string)read[1]["value"]);

            string set = _service.Text(_service.Send("PUT", "/api/v1/setting/1234003", "{\"setting\":\"206\",\"value\":\"Front Desk\"}"));
            Assert.Equal("{\"setting\":\"206\",\"result\":\"Success\"}", set);
            string nolog = _service.Http.GetStringAsync("/api/v1/setting/nolog/1234003?setting=206").Result;
            Assert.Contains("\"value\":\"Front Desk\"", nolog);
            Assert.Contains("\"name\":\"Front Desk\"", _service.Http.GetStringAsync("/api/v1/reader/1234003").Result);
            Assert.Contains("Failure", _service.Text(_service.Send("PUT", "/api/v1/setting/1234003", "{\"setting\":\"201\",\"value\":\"300\"}")));
            Assert.Contains("Failure", _service.Text(_service.Send("PUT", "/api/v1/setting/1234003", "{\"setting\":\"235\",\"value\":\"9\"}")));

            HttpResponseMessage batch = _service.Send("PUT", "/api/v1/setbatch",
                "{\"reader_sn\":\"1234003\",\"attributes\":[{\"id\":\"235\",\"value\":\"5\"},{\"id\":\"777\",\"value\":\"1\"},{\"id\":\"201\",\"value\":\"7\"}]}");
            Assert.Equal(HttpStatusCode.OK, batch.StatusCode);
            JArray after = Settings("1234003", "235,201");
            Assert.Equal("5", (string)after[0]["value"]);
            Assert.Equal("7", (string)after[1]["value"]);
            HttpResponseMessage refused = _service.Send("PUT", "/api/v1/setbatch", "{\"reader_sn\":\"1234003\",\"attributes\":[{\"id\":\"235\",\"value\":\"8\"}]}");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Failure", _service.Text(refused));

            KeepScannersWhenSocketCloses();
            using (var socket = new SocketClient())
            {
                JObject init = JObject.Parse(_service.Http.GetStringAsync("/api/v1/init/1234003").Result);
                Assert.Equal(15, ((JArray)init["reader"]["supported"]).Count);
                Assert.Equal("5", (string)init["reader"]["current"]["235"]);
                Assert.Null(init["reader"]["current"]["6001"]);
                Assert.Contains("\"value\":\"6\"", socket.Next("ProgressAttributes"));
                Assert.Contains("\"serialnumber\":\"1234003\"", socket.Next("\"value\":\"100\""));
            }

            _service.Send("PUT", "/api/v1/setbatch", "{\"reader_sn\":\"1234003\",\"attributes\":[{\"id\":\"235\",\"value\":\"0\"},{\"id\":\"201\",\"value\":\"0\"},{\"id\":\"206\",\"value\":\"HDS-3608\"}]}");
        }

        /// <summary>
        /// A mode switch by serial, guid and id resets the simulated scanner, PNP events
        /// follow on the websocket and the topology shows its new type; a missing or unknown mode
        /// gives 400 with its message; exit modes globally and per scanner.
        /// </summary>
        [Fact]
        public void ModesAndExitModes()
        {
            HttpResponseMessage missing = _service.Send("PUT", "/api/v1/mode/1234004", "{}");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Contains("Mode not specified", _service.Text(missing));
            HttpResponseMessage unknown = _service.Send("PUT", "/api/v1/mode/1234004", "{\"mode\":\"bogus\"}");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Contains("Unrecognized mode requested: bogus", _service.Text(unknown));

            KeepScannersWhenSocketCloses();
            Assert.Equal("{\"mode\":\"SNAPI\"}", _service.Http.GetStringAsync("/api/v1/exitmode?reader_sn=1234004").Result);
            string guid = (string)JObject.Parse(_service.Http.GetStringAsync("/api/v1/reader/1234004").Result)["guid"];
            using (var socket = new SocketClient())
            {
                Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/mode/1234004", "{\"mode\":\"USBIBMHID\"}").StatusCode);
                Assert.Contains("\"serialnumber\":\"1234004\"", socket.Next("Disconnected"));
                socket.Next("\"Connected\"");
                Assert.Contains("\"type\":\"USBIBMHID\"", _service.Http.GetStringAsync("/api/v1/reader/1234004").Result);

                Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/mode/" + guid, "{\"mode\":\"usbopos\"}").StatusCode);
                socket.Next("\"Connected\"");
                Assert.Contains("\"type\":\"USBOPOS\"", _service.Http.GetStringAsync("/api/v1/reader/1234004").Result);

                Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/mode/4", "{\"mode\":\"SNAPI\"}").StatusCode);
                socket.Next("\"Connected\"");
                Assert.Contains("\"type\":\"SNAPI\"", _service.Http.GetStringAsync("/api/v1/reader/1234004").Result);
            }

            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/exitmode/KeyboardWedge").StatusCode);
            Assert.Equal("{\"mode\":\"KeyboardWedge\"}", _service.Http.GetStringAsync("/api/v1/exitmode").Result);
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send("PUT", "/api/v1/exitmode/bogus").StatusCode);
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/exitmode/WEBNORMAL").StatusCode);
            Assert.Equal("{\"mode\":\"WEBNORMAL\"}", _service.Http.GetStringAsync("/api/v1/exitmode").Result);
        }

        /// <summary>
        /// A mode whose type the topology does not list (MultiScan) takes the reader out of the
        /// device list; its connect event still reaches an open page.
        /// </summary>
        [Fact]
        public void ModeOutsideTheTopologyStillReportsConnect()
        {
            KeepScannersWhenSocketCloses();
            using (var socket = new SocketClient())
            {
                Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/mode/1234003", "{\"mode\":\"MultiScan\"}").StatusCode);
                socket.Next("Disconnected");
                Assert.Contains("\"serialnumber\":\"1234003\"", socket.Next("\"Connected\""));
                Assert.Equal(HttpStatusCode.BadRequest, _service.Http.GetAsync("/api/v1/reader/1234003").Result.StatusCode);

                // The simulated scanner is switched back to SNAPI on the device itself.
                string xml = "<inArgs><scannerID>3</scannerID><cmdArgs><arg-string>XUA-45001-5</arg-string></cmdArgs></inArgs>";
                _service.Device.ExecCommand(6200, ref xml, out string outXml, out int status);
                socket.Next("\"Connected\"");
                Assert.Equal(HttpStatusCode.OK, _service.Http.GetAsync("/api/v1/reader/1234003").Result.StatusCode);
            }
        }

        /// <summary>
        /// A mode other than SNAPI on the cradle first clears Auto Image Capture (201) on the
        /// reader it holds; the simulated cradle itself ignores the switch.
        /// </summary>
        [Fact]
        public void CradleModeClearsAutoImageCaptureOnItsReader()
        {
            _service.Send("PUT", "/api/v1/setting/1234002", "{\"setting\":\"201\",\"value\":\"5\"}");
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/mode/1234001", "{\"mode\":\"USBIBMHID\"}").StatusCode);
            Assert.Equal("0", (string)Settings("1234002", "201")[0]["value"]);
        }

        /// <summary>
        /// SetAmbles turns key ids of keycodes.json into the category and code values the
        /// scanner stores (an id not in the table gives 0x00); an unknown amble is refused.
        /// </summary>
        [Fact]
        public void AmblesStoreKeyCategoriesAndCodes()
        {
            HttpResponseMessage set = _service.Send("PUT", "/api/v1/setambles",
                "{\"reader_sn\":\"1234004\",\"DataFormat\":7,\"ambles\":[{\"amble\":\"Prefix\",\"keyid\":1009},{\"amble\":1,\"keyid\":1027},{\"amble\":\"Suffix2\",\"keyid\":4242}]}");
            Assert.Equal(HttpStatusCode.OK, set.StatusCode);
            JArray stored = Settings("1234004", "235,99,105,98,104,100,106");
            Assert.Equal(new[] { "7", "0x01", "0x09", "0x01", "0x1b", "0x00", "0x00" }, stored.Select(e => (string)e["value"]).ToArray());

            HttpResponseMessage wrong = _service.Send("PUT", "/api/v1/setambles", "{\"reader_sn\":\"1234004\",\"DataFormat\":0,\"ambles\":[{\"amble\":7,\"keyid\":1009}]}");
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.Equal("Invalid Keycodes specified", _service.Text(wrong));

            _service.Send("PUT", "/api/v1/setambles",
                "{\"reader_sn\":\"1234004\",\"DataFormat\":0,\"ambles\":[{\"amble\":0,\"keyid\":7013},{\"amble\":1,\"keyid\":7013},{\"amble\":2,\"keyid\":7013}]}");
        }
    }
}
