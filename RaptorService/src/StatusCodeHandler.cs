/*
 * Nancy status-code handler that replaces the body of 404 and 500 responses with an HTML page
 * embedded in the assembly. Nancy first asks HandlesStatusCode, then calls Handle, which sets the
 * content type and a callback that streams the chosen resource into the response when the body is
 * written.
 */
using System.Reflection;
using Nancy;
using Nancy.ErrorHandling;

namespace RaptorService
{
    public class StatusCodeHandler : IStatusCodeHandler
    {
        private readonly IRootPathProvider _rootPathProvider;

        public StatusCodeHandler(IRootPathProvider rootPathProvider)
        {
            _rootPathProvider = rootPathProvider;
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.NotFound || statusCode == HttpStatusCode.InternalServerError;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            // The 404 page is also the default, though HandlesStatusCode admits only the two codes
            // the switch names.
            string filename = "RaptorService.Embedded.PageNotFound.html";

            switch (statusCode)
            {
                case HttpStatusCode.NotFound:
                    filename = "RaptorService.Embedded.PageNotFound.html";
                    break;
                case HttpStatusCode.InternalServerError:
                    filename = "RaptorService.Embedded.InternalError.html";
                    break;
            }

            // The resource is opened only when Nancy writes the body, and disposed right after
            // copying.
            context.Response.Contents = responsestream =>
            {
                using (
                    var resourceStream =
                        Assembly.GetExecutingAssembly()
                            .GetManifestResourceStream(filename))
                {
                    resourceStream.CopyTo(responsestream);
                }
            };
        }
    }
}
