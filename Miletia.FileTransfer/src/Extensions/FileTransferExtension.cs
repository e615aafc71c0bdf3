/*
 * Two manager extensions register the upload and download HTTP routes and hold the repository
 * folder names that their handlers resolve under the web root. The folder names are set only by
 * Configure, so they are null until it has run. Both routes use IncomingOnlyRouteConstraint and
 * pass requests to their route handlers.
 */
using Miletia.Web.Manager.Extension;
using System.Web;
using System.Web.Routing;
using Miletia.FileTransfer.Extensions.Constraint;

namespace Miletia.FileTransfer.Extensions
{
	/// <summary>
	/// Extension pour le traitement des uploads de fichiers.
	/// </summary>
	public class UploadExtension : IExtensionRoutable, IManagerExtension, IExtensionConfigurable
	{
		public const string ROUTE = "upload";

		// Chemin du rep où sont les hevs via upload
		public string FileRespository { get; private set; }

		public IManager Manager { get; private set; }

		public UploadExtension(IManager manager)
		{
			Manager = manager;
		}

		public void AddRoutes(RouteCollection routes)
		{
			var uploadFileHandler = new Upload.UploadRouteHandler(this);
			// The route has no parameters; the upload handler reads upload_id and the other values
			// from the query string and headers.
			routes.Add("UploadFile", new Route($"{ROUTE}/", null, new RouteValueDictionary { { "UploadFileConstraint", new IncomingOnlyRouteConstraint() } }, uploadFileHandler));
		}

		public void Configure()
		{
			// This is the same folder name as DownloadExtension.FilesRespository, so a file
			// written here under its guid is the one the classic download path reads back.
			FileRespository = "RepositoryFiles";
		}
	}

	/// <summary>
	/// Extension pour le traitement dse download de fichiers.
	/// </summary>
	public class DownloadExtension : IExtensionRoutable, IManagerExtension, IExtensionConfigurable
	{
		public const string ROUTE = "download";

		/// <summary>
		/// These names serve both as route placeholders and as the keys that DownloadHandlerBase
		/// looks up in RouteData.
		/// </summary>
		public const string agentIdParam = "agentId";
		public const string taskIdParam = "taskId";
		public const string fileIdParam = "fileId";

		public string ScriptsRespository { get; private set; }

		public string FilesRespository { get; private set; }

		public string VNCFilesRepository { get; private set; }

		public IManager Manager { get; private set; }

		public DownloadExtension(IManager manager)
		{
			Manager = manager;
		}

		public void AddRoutes(RouteCollection routes)
		{
			var directDownloadHandler = new Download.DirectDownloadRouteHandler(this);
			// This route defines no parameters, so its RouteData holds none of the id keys the
			// handler reads.
			routes.Add("DownloadFile", new Route("download/", null, new RouteValueDictionary { { "DownloadFileConstraint", new IncomingOnlyRouteConstraint() } }, directDownloadHandler));
			// The triple braces emit a literal brace around each name, giving
			// download/{agentId}/{taskId}/{fileId}; a request such as download/7/0/12 fills all
			// three.
			routes.Add("DownloadFileId", new Route(ROUTE + $"/{{{agentIdParam}}}/{{{taskIdParam}}}/{{{fileIdParam}}}", null, new RouteValueDictionary { { "DownloadFileIdConstraint", new IncomingOnlyRouteConstraint() } }, directDownloadHandler));
		}

		public void Configure()
		{
			ScriptsRespository = "Scripts";
			FilesRespository = "RepositoryFiles";
		}
	}
}
