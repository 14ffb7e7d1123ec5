/*
 * HTTP tests against the shared running service: views, static files, the not-found page, CORS,
 * routing by api-version header and by vendor media type, and the reader topology from the
 * simulated scanners. They use only the fixture's client and assert on status codes and body text.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class WebTests
    {
        private readonly ServiceFixture _service;

        public WebTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// The views, static files, the embedded error page, the header check and CORS.
        /// </summary>
        [Fact]
        public void PagesFilesErrorsAndHeaderCheck()
        {
            HttpResponseMessage root = _service.Http.GetAsync("/").Result;
            Assert.Equal(HttpStatusCode.OK, root.StatusCode);
            // Joining all values must give exactly *, a single wildcard origin.
            Assert.Equal("*", string.Join("", root.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Contains("/WebLink", _service.Text(root));
            Assert.Contains("<html", _service.Http.GetStringAsync("/WebLink").Result);
            Assert.Contains("<html", _service.Http.GetStringAsync("/web/index.html").Result);

            // An unknown API path gives 404 with the embedded error page as its body.
            HttpResponseMessage missing = _service.Http.GetAsync("/api/v1/nothing").Result;
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Contains("Page not found", _service.Text(missing));

            // Without a version in the path, /api/readers is found only when the api-version
            // header is 1.
            Assert.Equal(HttpStatusCode.NotFound, _service.Http.GetAsync("/api/readers").Result.StatusCode);
            var versioned = new HttpRequestMessage(HttpMethod.Get, "/api/readers");
            versioned.Headers.Add("api-version", "1");
            Assert.Contains("1234001", _service.Text(_service.Http.SendAsync(versioned).Result));
            var typed = new HttpRequestMessage(HttpMethod.Get, "/test?x=1");
            // The vendor media type in Accept also selects version 1, and /test echoes the request
            // as JSON, with its path given without the query string.
            typed.Headers.Add("Accept", "application/vnd.evsalix.raptor-v1+json");
            string echo = _service.Text(_service.Http.SendAsync(typed).Result);
            Assert.Contains("\"Path\":\"/test\"", echo);
            Assert.Contains("\"Method\":\"GET\"", echo);
        }

        /// <summary>
        /// The topology holds the cradle with its reader; details of one reader; an unknown
        /// serial gives 400 with an empty list.
        /// </summary>
        [Fact]
        public void TopologyAndReaderDetails()
        {
            string readers = _service.Http.GetStringAsync("/api/v1/readers").Result;
            var list = Newtonsoft.Json.Linq.JArray.Parse(readers);
            // The list has three top-level entries; the cradle is at index 1 and lists its paired
            // reader under scanners.
            Assert.Equal(3, list.Count);
            var cradle = list[1];
            Assert.Equal("1234001", (string)cradle["serialnumber"]);
            Assert.Equal("1234002", (string)cradle["scanners"][0]["serialnumber"]);
            Assert.Equal("UNKNOWN", (string)cradle["rev_compare"]);

            string details = _service.Http.GetStringAsync("/api/v1/reader/1234004").Result;
            Assert.Contains("\"model\":\"DS4308-XDH0007VZWW\"", details);
            // An unknown serial gets 400 with an empty JSON array as the body.
            HttpResponseMessage unknown = _service.Http.GetAsync("/api/v1/reader/9999999").Result;
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("[]", _service.Text(unknown));
        }
    }
}
