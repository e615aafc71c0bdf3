/*
 * Creates a new UploadHandler for each routed upload request and passes it the shared
 * UploadExtension, which supplies the repository folder name.
 */
using System.Web;
using System.Web.Routing;

namespace Miletia.FileTransfer.Extensions.Upload
{
	/// <summary>
	/// Route handler pour gérer les enregistrements de chaque requete (upload)
	/// </summary>
	internal class UploadRouteHandler : IRouteHandler
	{
		private readonly UploadExtension extension;

		public UploadRouteHandler(UploadExtension extension)
		{
			this.extension = extension;
		}

		public IHttpHandler GetHttpHandler(RequestContext requestContext) =>
			new UploadHandler(extension);
	}
}
