/*
 * Routing handler that creates a new DirectDownloadHandler for each request, passing it the shared
 * DownloadExtension given at construction and that request's route data.
 */
using System.Web;
using System.Web.Routing;

namespace Miletia.FileTransfer.Extensions.Download
{
    internal class DirectDownloadRouteHandler : IRouteHandler
    {
        private readonly DownloadExtension extension;

        public DirectDownloadRouteHandler(DownloadExtension extension)
        {
            this.extension = extension;
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return new DirectDownloadHandler(extension, requestContext.RouteData);
        }
    }
}
