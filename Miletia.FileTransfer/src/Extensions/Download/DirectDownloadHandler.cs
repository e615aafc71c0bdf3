/*
 * Serves agent downloads over HTTP. The route supplies the agent, task and file ids, and the base
 * class decides whether a file record may be sent. The file is then resolved under the web root
 * and streamed by DownloadProvider. A request with a Range header gets a byte slice. A request
 * without one is served only to Linux agents or to agent id -2. The request runs inside a
 * DaoContext created with true, and exceptions inside it go to that context's ExceptionHandled.
 */
using Miletia.FileTransfer.Download;
using System.Web;
using Miletia.Common.Logging;
using System.IO;
using Miletia.Dao;
using Miletia.FileTransfer.HttpCommon;
using Miletia.Manager.Common.Domain.File;
using Miletia.FileTransfer.Utils;
using Miletia.Dao.Repository.Common;
using System;
using System.Web.Routing;

namespace Miletia.FileTransfer.Extensions.Download
{
	/// <summary>
	/// Handler de téléchargement pour les assets WB, web doit gérer la sécurité et récupérer les fichiers dans le rep spéficié.
	/// </summary>
	internal class DirectDownloadHandler : DownloadHandlerBase, IHttpHandler
	{
		private readonly DownloadExtension extension;

		public DirectDownloadHandler(DownloadExtension extension, RouteData routeData) : base(routeData)
		{
			this.extension = extension;
		}

		public void ProcessRequest(HttpContext context)
		{
			var downloadProvider = new DownloadProvider();

			HttpRequestBase request = new HttpRequestWrapper(context.Request);
			HttpResponseBase response = new HttpResponseWrapper(context.Response);

			// MapPath("/") gives the application root, and every file path built below is rooted
			// there.
			var wbDirectory = new DirectoryInfo(context.Server.MapPath("/"));
			// This runs before the try, so the ArgumentException it throws for a missing fileId
			// route value is not passed to ExceptionHandled.
			var fileId = GetFileIdFromRoute();

			using(var daoContext = DaoContext.Create(true))
			{
				try
				{
					// Gives null when the id combination matches no accepted case or its
					// authorisation check fails; either way the request gets 400.
					var fileData = GetFileIfFileAvailableForDownload(daoContext, fileId);
					string file;

					if (fileData == null)
					{
						var noFile = $"Unable to process download file with id {fileId}, abort download";
						Logger.GetLogger(this).Error(noFile);
						context.Response.StatusCode = 400;
						return;
					}

					// The internal auto-download record carries no Filename, so it skips the
					// extension check; every other file must pass the SecureFileExtensions list.
					if (fileData.Guid != InternalGuid && !FileTransferUtils.CheckFileExtension(fileData.Filename, out _))
					{
						var fileNotAllowed = $"Unable to process download file with id {fileId}, extension not authorized";
						Logger.GetLogger(this).Error(fileNotAllowed);
						context.Response.StatusCode = 400;
						return;
					}

					file = null;
					// There are three path layouts. FileEnginePoco rows keep their own folder and
					// name. The internal guid maps to a fixed script in ScriptsRespository. Other
					// files are stored in FilesRespository under their Guid alone, e.g.
					// RepositoryFiles/<guid> with no extension.
					if (fileData is FileEnginePoco fileEnginePoco)
					{
						file = Path.Combine(wbDirectory.FullName, fileEnginePoco.FolderName, fileEnginePoco.Filename); //For remediations scripts
					}
					else if (fileData.Guid == InternalGuid)
					{
						file = Path.Combine(wbDirectory.FullName, extension.ScriptsRespository, "GetTaskQueueAgentNotFound.bat"); // Special Internal Download
					}
					else
					{
						file = Path.Combine(wbDirectory.FullName, extension.FilesRespository, $"{fileData.Guid}"); //For classic downloads
					}

					var fileInfo = new FileInfo(file);

					// A file missing on disk gives 404, unlike the 400 used for refused ids or
					// extensions.
					if (!fileInfo.Exists)
					{
						var fileNotExists = $"Unable to process download file {fileInfo.FullName} with id {fileId}, abort download";
						Logger.GetLogger(this).Error(fileNotExists);
						context.Response.StatusCode = 404;
						return;
					}

					// GetRange returns null both when the header is absent and when it does not
					// hold exactly two numbers, so such requests take the non-range branch.
					var range = Range.GetRange(request);
					if (range != null) // download DirectByChunks
					{
						// The stored path is read, while fileData.Filename is the name offered to
						// the client.
						downloadProvider.DownloadFile(response, fileInfo, fileData.Filename, range.StartRange, range.EndRange);
					}
					else // download DirectSimple
					{
						var daoAgent = daoContext.Create<DaoAgent>();
						// GetAgentIdFromRoute yields 0 when the route value is not an integer.
						var agentId = GetAgentIdFromRoute();

						if (daoAgent.IsLinuxAgent(agentId))
						{
							Logger.GetLogger(this).Info("A linux agent is using DownloadSimple to DL a file, allow it");
							downloadProvider.DownloadFile(response, fileInfo, fileData.Filename);
						}
						else if (agentId == -2) //Remediation Direct Download
						{
							Logger.GetLogger(this).Info("An agent is using DownloadSimple to DL a file linked to a monitoring remediation task, allow it");
							downloadProvider.DownloadFile(response, fileInfo, fileData.Filename);
						}
						else
						{
							Logger.GetLogger(this).Error("Try to use DownloadSimple to DL a file, not authorized");
							// The refusal is reported as 404, the same code a missing file gets.
							response.StatusCode = 404;
						}
					}
				}
				catch (Exception exception)
				{
					// Exceptions, including the ArgumentExceptions for missing agentId or taskId,
					// are handed to the context instead of being rethrown.
					daoContext.ExceptionHandled(exception);
				}
			}
		}

		/// <summary>
		/// The handler keeps no state between calls beyond what its constructor receives.
		/// </summary>
		public bool IsReusable => true;
	}
}
