/*
 * Tests the running service through the shared fixture's HTTP client and a websocket client while
 * the fixture's simulated device raises barcode, image, binary, notification, command response and
 * RMD events. Each event test opens a SocketClient, waits for the server status message, raises an
 * event on the device and reads the JSON that the server pushes. It then often fetches the cached
 * copy by the path of the event's url. The constructor and Dispose switch a flag on the shared
 * config object off and then back on around each test, so every test here runs with it off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit does not run test classes of one collection in parallel, so the flags changed here on
    /// the shared config cannot race with the other test classes that use this fixture.
    /// </summary>
    [Collection("service")]
    public class ImageAndEventTests : IDisposable
    {
        /// <summary>
        /// The one fixture shared by the collection: its Http client, Send and Text helpers, the
        /// Server object and the simulated Device.
        /// </summary>
        private readonly ServiceFixture _service;

        /// <summary>
        /// A websocket client leaving would switch the readers to their exit mode (the reader
        /// sentinel), which the simulated readers leave the topology for; these tests keep them.
        /// </summary>
        public ImageAndEventTests(ServiceFixture service)
        {
            _service = service;
            // The flag lives on the server's config object, not on this test instance, so it stays
            // off for the whole test until Dispose.
            _service.Server.GetConfig().config.ForceSNAPIOnConnect = false;
        }

        /// <summary>
        /// xUnit calls Dispose after each test of this class; the pause comes before the flag is
        /// restored.
        /// </summary>
        public void Dispose()
        {
            Thread.Sleep(500);
            _service.Server.GetConfig().config.ForceSNAPIOnConnect = true;
        }

        /// <summary>
        /// Builds a multipart form with one file part named by part and the file name "rules.bin",
        /// then blocks on the send; the upload test relies on that file name.
        /// </summary>
        private HttpResponseMessage SendFile(HttpMethod method, string path, string part, byte[] data)
        {
            var content = new MultipartFormDataContent();
            // The part name is the form field the route reads: "ADF" for setadf, "file" for
            // upload.
            content.Add(new ByteArrayContent(data), part, "rules.bin");
            return _service.Http.SendAsync(new HttpRequestMessage(method, path) { Content = content }).Result;
        }

        /// <summary>
        /// Encodes a blank bitmap of the given size, so tests can check the size and format of what
        /// the server serves back.
        /// </summary>
        private static byte[] Picture(int width, int height, ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        private static string Hex(string text)
        {
            // Writes each ASCII byte as "0x" and two lowercase hex digits, joined by spaces: "AB"
            // becomes "0x41 0x42", the form the device uses for datalabel text.
            return string.Join(" ", Array.ConvertAll(System.Text.Encoding.ASCII.GetBytes(text), b => "0x" + b.ToString("x2")));
        }

        /// <summary>
        /// The rules file reaches the device as the "ADF Rules" attribute in hex text, also
        /// when it holds one byte or none.
        /// </summary>
        [Fact]
        public void SetAdfSendsRulesAsHexText()
        {
            HttpResponseMessage response = SendFile(HttpMethod.Put, "/api/v1/setadf/1234003", "ADF", new byte[] { 0x41, 0x0A, 0xFE });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The stored text uses an upper-case X and puts a space after every byte, so three
            // bytes give three groups that each end with a space.
            Assert.Equal("0X41 0X0A 0XFE ", _service.Server.zebraAttributes.Find(a => a.Title == "ADF Rules").Source);
            SendFile(HttpMethod.Put, "/api/v1/setadf/1234003", "ADF", new byte[] { 0x41 });
            Assert.Equal("0X41 ", _service.Server.zebraAttributes.Find(a => a.Title == "ADF Rules").Source);
            Assert.Equal(HttpStatusCode.OK, SendFile(HttpMethod.Put, "/api/v1/setadf/1234003", "ADF", new byte[0]).StatusCode);
            // No bytes give an empty string, and the request still succeeds.
            Assert.Equal("", _service.Server.zebraAttributes.Find(a => a.Title == "ADF Rules").Source);
        }

        /// <summary>
        /// An uploaded file is stored under the identifier returned; no file gives 400.
        /// </summary>
        [Fact]
        public void UploadReturnsIdentifierOrBadRequest()
        {
            HttpResponseMessage response = SendFile(HttpMethod.Post, "/api/v1/upload", "file", new byte[] { 1, 2, 3 });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string id = (string)JObject.Parse(_service.Text(response))["Identifier"];
            // The identifier ends with the file name given in the form part.
            Assert.EndsWith("rules.bin", id);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_service.Server.GetConfig().GetUploadDirectory(), id)));
            // A POST with no body has no file part.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send("POST", "/api/v1/upload").StatusCode);
        }

        /// <summary>
        /// An image request waits for the scanner's image, which is then served by its id;
        /// the no-read frame request likewise; the image list holds the frames of attribute 5008;
        /// capture mode and the capture parameter reach the reader.
        /// </summary>
        [Fact]
        public void CaptureImagesListFramesAndSetCaptureMode()
        {
            // The simulated reader starts with three frames in attribute 5008.
            Assert.Equal("[1,2,3]", _service.Http.GetStringAsync("/api/v1/imagelist/1234004").Result);

            // In these tests, index 2 of the simulated scanners stands for reader 1234004; its
            // attributes are read straight from the device, bypassing the server.
            var reader = _service.Device.Mock.mock_scanners[2];
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/capturemode/1234004", "{\"capturemode\":true,\"noread\":true,\"clearimages\":false}").StatusCode);
            // Capture mode on sets attribute 201 to 16, and noread sets 94 to True; turning both
            // off sets 0 and False.
            Assert.Contains("<value>16</value>", reader.GetAttributeXML(201));
            Assert.Contains("<value>True</value>", reader.GetAttributeXML(94));
            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/capturemode/1234004", "{\"capturemode\":false,\"noread\":false,\"clearimages\":false}").StatusCode);
            Assert.Contains("<value>0</value>", reader.GetAttributeXML(201));
            Assert.Contains("<value>False</value>", reader.GetAttributeXML(94));

            Assert.Equal(HttpStatusCode.OK, _service.Send("PUT", "/api/v1/setcaptureparameter/1234004/4").StatusCode);
            // The parameter from the path is stored in the attribute table as the Source of entry
            // 6003.
            Assert.Equal("4", _service.Server.zebraAttributes.Find(a => a.ID == "6003").Source);

            byte[] jpeg = Picture(2, 3, ImageFormat.Jpeg);
            using (var client = new SocketClient())
            {
                // Reading the status message first makes sure the client is connected before any
                // device event is raised.
                client.Next("Server Status");
                foreach (string path in new[] { "/api/v1/reader/1234004/image", "/api/v1/nextnoreadimage/1234004?frame=2" })
                {
                    // The image arrives one second later on another thread while the GET below
                    // blocks, so an OK answer well within 30 seconds shows that the request waited
                    // for it.
                    Task.Run(() => { Thread.Sleep(1000); _service.Device.RaiseImage(1, 1, jpeg, TestDevice.ScannerXml("1234004")); });
                    Stopwatch watch = Stopwatch.StartNew();
                    Assert.Equal(HttpStatusCode.OK, _service.Http.GetAsync(path).Result.StatusCode);
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
                    JObject image = JObject.Parse(client.Next("\"ImageEvent\""));
                    Assert.EndsWith(".jpg", (string)image["url"]);
                    // The url in the event is absolute; PathAndQuery leaves only the path, which
                    // the fixture's client resolves against its own base address.
                    HttpResponseMessage file = _service.Http.GetAsync(new Uri((string)image["url"]).PathAndQuery).Result;
                    Assert.Equal(HttpStatusCode.OK, file.StatusCode);
                    using (var picture = Image.FromStream(file.Content.ReadAsStreamAsync().Result))
                        Assert.Equal(new Size(2, 3), picture.Size);
                    // Back in decode mode, as the scanner tells after an image.
                    _service.Device.RaiseNotification(1, TestDevice.ScannerXml("1234004"));
                }
            }
        }

        /// <summary>
        /// A scanned barcode reaches a websocket client as JSON with its decoded value and
        /// is served again by its event id.
        /// </summary>
        [Fact]
        public void BarcodeEventReachesSocketAndEventRoute()
        {
            using (var client = new SocketClient())
            {
                client.Next("Server Status");
                // The datalabel is hex text; the event's value must be the decoded characters.
                _service.Device.RaiseBarcode(TestDevice.ScannerXml("1234003", "DS3608", "<datatype>3</datatype><datalabel>" + Hex("AB12") + "</datalabel><rawdata>raw</rawdata>"));
                JObject ev = JObject.Parse(client.Next("\"BarcodeEvent\""));
                Assert.Equal("AB12", (string)ev["value"]);
                Assert.Equal("1234003", (string)ev["serialnumber"]);
                Assert.Equal(3, (int)ev["barcodedata"]["datatype"]);
                Assert.Equal("raw", (string)ev["barcodedata"]["rawdata"]);
                string cached = _service.Http.GetStringAsync(new Uri((string)ev["url"]).PathAndQuery).Result;
                Assert.Equal("AB12", (string)JObject.Parse(cached)["value"]);
                // The cached copy keeps the same event id as the pushed event.
                Assert.Equal((uint)ev["event_ids"]["this_id"], (uint)JObject.Parse(cached)["event_ids"]["this_id"]);
            }
        }

        /// <summary>
        /// An X-Mode decode report gives the data and the bounding box; on the cradle model the
        /// prefix and both suffixes set on its reader are stripped from value and datalabel.
        /// </summary>
        [Fact]
        public void XModeReportAndCradleAmbles()
        {
            using (var client = new SocketClient())
            {
                client.Next("Server Status");
                string report = "<decode data=\"XY1\"><boundingBox x0=\"1\" y0=\"2\" x1=\"3\" y1=\"4\" x2=\"5\" y2=\"6\" x3=\"7\" y3=\"8\"/></decode>";
                // The XML report is sent as hex, followed by two more bytes; the value is taken
                // from the data attribute, not from the raw bytes.
                _service.Device.RaiseBarcode(TestDevice.ScannerXml("1234003", "DS3608", "<datalabel>" + Hex(report) + " 0x01 0x02</datalabel>"));
                JObject ev = JObject.Parse(client.Next("\"BarcodeEvent\""));
                Assert.Equal("XY1", (string)ev["value"]);
                Assert.Equal(1, (int)ev["barcodedata"]["decoder"]);
                // The corners come out in the order x0, y0 through x3, y3 of the bounding box.
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, ev["barcodedata"]["corners"].ToObject<int[]>());

                // The reader held by the cradle model. Its DataFormat 235 and the amble bytes are
                // set on the device itself, so that the cradle's barcode carries a prefix and
                // suffixes to strip.
                var reader = (RaptorService.MockScanner)_service.Device.Mock.mock_scanners[1].scanners[0];
                reader.SetAttribute("235", "B", "7");
                reader.SetAttribute("105", "B", "0x09");
                reader.SetAttribute("106", "B", "0x0a");
                _service.Device.RaiseBarcode(TestDevice.ScannerXml("1234001", "FLB3678-C100F3WW", "<datalabel>0x09 " + Hex("CD") + " 0x0d 0x0a</datalabel>"));
                ev = JObject.Parse(client.Next("\"BarcodeEvent\""));
                // The attributes are restored before the asserts, so a failing assert cannot leave
                // them set for later tests.
                reader.SetAttribute("235", "B", "0");
                reader.SetAttribute("105", "B", "0x0d");
                reader.SetAttribute("106", "B", "0x0d");
                Assert.Equal("CD", (string)ev["value"]);
                Assert.Equal(Hex("CD"), (string)ev["barcodedata"]["datalabel"]);
            }
        }

        /// <summary>
        /// A TIFF image event is cached raw and, with TiffToPng, as PNG under the url sent; a
        /// document capture packet gives its barcode and its image as PNG, one without an image its
        /// barcode only.
        /// </summary>
        [Fact]
        public void TiffImageAndDocCaptureCachedAsPng()
        {
            using (var client = new SocketClient())
            {
                client.Next("Server Status");
                // TiffToPng is on only around the RaiseImage call. The event value still names the
                // raw .tif file, while its url serves a PNG.
                _service.Server.GetConfig().config.TiffToPng = true;
                _service.Device.RaiseImage(1, 4, Picture(2, 3, ImageFormat.Tiff), TestDevice.ScannerXml("1234003"));
                _service.Server.GetConfig().config.TiffToPng = false;
                JObject image = JObject.Parse(client.Next("\"ImageEvent\""));
                Assert.EndsWith(".tif", (string)image["value"]);
                HttpResponseMessage png = _service.Http.GetAsync(new Uri((string)image["url"]).PathAndQuery).Result;
                using (var picture = Image.FromStream(png.Content.ReadAsStreamAsync().Result))
                    Assert.Equal(ImageFormat.Png.Guid, picture.RawFormat.Guid);

                byte[] jpeg = Picture(4, 5, ImageFormat.Jpeg);
                var packet = new MemoryStream();
                Action<string> text = t => { byte[] b = System.Text.Encoding.ASCII.GetBytes(t); packet.Write(b, 0, b.Length); };
                // Five leading bytes; bytes 2 and 3 later receive the length of everything after
                // the first four bytes.
                packet.Write(new byte[5], 0, 5);
                // The JPEG field's length counts the six characters "123456" that come before the
                // image bytes, plus the image itself.
                text("[)>\u001e09\u001dBarCode\u001d0\u001d3\u001dEFG\u001e09\u001dJPEG\u001d0\u001d" + (jpeg.Length + 6) + "\u001d123456");
                packet.Write(jpeg, 0, jpeg.Length);
                text("\u001e\u0004");
                byte[] data = packet.ToArray();
                // The length is big-endian. For a 300-byte packet, 296 = 0x128 gives data[2] =
                // 0x01 and data[3] = 0x28.
                data[3] = (byte)(data.Length - 4);
                data[2] = (byte)((data.Length - 4) >> 8);
                _service.Device.RaiseBinary(0xB5, data, TestDevice.ScannerXml("1234003"));
                // The barcode event comes before the image event from the same packet.
                Assert.Contains("\"value\":\"EFG\"", client.Next("\"BarcodeEvent\""));
                image = JObject.Parse(client.Next("\"ImageEvent\""));
                png = _service.Http.GetAsync(new Uri((string)image["url"]).PathAndQuery).Result;
                using (var picture = Image.FromStream(png.Content.ReadAsStreamAsync().Result))
                    Assert.Equal(new Size(4, 5), picture.Size);
                // The document image is served as PNG whatever the TiffToPng flag says.
                Assert.EndsWith(".png", (string)image["url"]);

                // The same stream is reused; SetLength(0) empties it before the packet without an
                // image is built.
                packet.SetLength(0);
                packet.Write(new byte[5], 0, 5);
                text("[)>\u001e09\u001dBarCode\u001d0\u001d3\u001dHIJ\u001e\u0004");
                data = packet.ToArray();
                // This packet is far shorter than 256 bytes, so byte 2 stays zero and only byte 3
                // holds the length.
                data[3] = (byte)(data.Length - 4);
                _service.Device.RaiseBinary(0xB5, data, TestDevice.ScannerXml("1234003"));
                // Without an image segment, only the barcode event is expected.
                Assert.Contains("\"value\":\"HIJ\"", client.Next("\"BarcodeEvent\""));
            }
        }

        /// <summary>
        /// Notifications, command responses (cached by id apart) and RMD (firmware) events reach
        /// the client with the value the program derives from them.
        /// </summary>
        [Fact]
        public void NotificationCommandResponseAndRmdEvents()
        {
            using (var client = new SocketClient())
            {
                client.Next("Server Status");
                // Raised for cradle 1234001, the event names the reader it holds, 1234002.
                _service.Device.RaiseNotification(9, TestDevice.ScannerXml("1234001"));
                JObject ev = JObject.Parse(client.Next("\"ScannerNotificationEvent\""));
                Assert.Equal("Parameter Changed", (string)ev["value"]);
                Assert.Equal("1234002", (string)ev["serialnumber"]);
                _service.Device.RaiseCommandResponse(TestDevice.ScannerXml("1234003", "DS3608", "<opcode>5004</opcode>"));
                ev = JObject.Parse(client.Next("\"CommandResponseEvent\""));
                Assert.Equal("5004", (string)ev["value"]);
                // The command response is cached by its this_id under the event route.
                Assert.Contains("\"value\":\"5004\"", _service.Http.GetStringAsync("/api/v1/event/" + ev["event_ids"]["this_id"]).Result);
                // The maxcount of 200 from the session start is the base for the later progress
                // value.
                _service.Device.RaiseRMD(11, TestDevice.ScannerXml("1234003", "DS3608", "<status>0</status><maxcount>200</maxcount>"));
                Assert.Contains("\"value\":\"Session Start\"", client.Next("\"ScanRMDEvent\""));
                _service.Device.RaiseRMD(13, TestDevice.ScannerXml("1234003", "DS3608", "<status>0</status><progress>50</progress>"));
                // A progress of 50 against the maxcount of 200 gives 25.
                Assert.Contains("\"value\":\"DL Progress: 25\"", client.Next("\"ScanRMDEvent\""));
            }
        }
    }
}
