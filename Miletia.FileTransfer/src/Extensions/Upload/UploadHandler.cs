/*
 * Handles upload requests in three forms, chosen by the request. A chunk of an existing upload is
 * named by upload_id. The opening request carries X-Upload-Content-Length and gets the upload id
 * back. Any other request is a plain upload. All DAO work goes through one transaction opened here
 * and shared with UploadProvider; it is committed if still active and always closed. The downloads
 * list is refreshed after every request that does not throw.
 */
using Miletia.FileTransfer.Upload;
using Miletia.Dao;
using System;
using System.IO;
using System.Web;
using Miletia.Common.Logging;
using Miletia.FileTransfer.HttpCommon;
using Miletia.Async;

namespace Miletia.FileTransfer.Extensions.Upload
{
	/// <summary>
	/// Handler de la request pour téléverser des fichiers. Gère les uploads par 'Resumable' uniquement.
	/// </summary>
	internal class UploadHandler : IHttpHandler
	{
		private readonly UploadExtension extension;

		public UploadHandler(UploadExtension extension)
		{
			this.extension = extension;
		}

		public void ProcessRequest(HttpContext context) // For resumable uploads
		{
			var factory = new DaoFactory();
			var transaction = factory.CreateDaoTransaction();

			transaction.Begin(false);
			try
			{
				// The provider does all its DAO calls through this factory and transaction, and it
				// may commit the transaction itself while creating an upload record.
				var uploadProvider = new UploadProvider(factory, transaction);
				HttpRequestBase request = new HttpRequestWrapper(context.Request);
				HttpResponseBase response = new HttpResponseWrapper(context.Response);
				string fileGuid;

				if ((fileGuid = request.Params["upload_id"]) != null)
				{
					// GetFullPath normalises both paths, so segments such as .. in upload_id are
					// resolved before the containment test.
					var repositoryPath = Path.GetFullPath(Path.Combine(context.Server.MapPath("/"), extension.FileRespository));
					var path = Path.GetFullPath(Path.Combine(repositoryPath, fileGuid));

					// Only a path strictly below the repository folder is accepted; an upload_id
					// of ../x resolves outside it and gets 400.
					if (IsInsideDirectory(path, repositoryPath))
					{
						Logger.GetLogger(this).Info($"File to upload : {path}");

						var file = new FileInfo(path);
						// The Range start is the file offset where this chunk is written.
						var range = Range.GetRange(new HttpRequestWrapper(context.Request));

						uploadProvider.ResumeUpload(response, request, file, range);
					}
					else
					{
						Logger.GetLogger(this).Error($"Upload id {fileGuid} does not resolve to a file of the repository, abort upload");
						response.StatusCode = 400;
					}
				}
				else if (request.Headers["X-Upload-Content-Length"] != null)
				{
					// This is the first request of a resumable upload: it only records the file
					// and returns the upload id in a Location header.
					uploadProvider.CreateUpload(response, request);
				}
				else
				{
					uploadProvider.SimpleUpload(response, request);
				}

				// CreateUpload may already have committed, so a commit is attempted only while the
				// transaction is still active.
				if (transaction.IsActive)
					transaction.Commit();
			}
			finally
			{
				// This runs even when a provider call throws, so the session is closed in every
				// case.
				transaction.CloseSession();
			}

			// This sits after the try/finally, so it is skipped when the request throws.
			AsyncRequestEngine.Instance.RefreshDownloadsList(); // Call this to refresh the page displayed on the client side
		}

		public bool IsReusable => true;

		private static bool IsInsideDirectory(string fullPath, string directoryPath)
		{
			// The trailing separator makes a sibling folder such as RepositoryFiles2 fail the
			// prefix test, and case is ignored in the comparison.
			var directory = directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(directory, StringComparison.OrdinalIgnoreCase);
		}
	}
}
