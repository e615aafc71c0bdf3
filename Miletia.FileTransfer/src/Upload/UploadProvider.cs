/*
 * Implements the two server steps of a resumable upload. CreateUpload validates the announced
 * filename and finds or creates the FileAgentPoco tied to the command and agent guids in the
 * query. It saves the record if it is new and returns a Location pointing back to /upload with
 * that file's guid as upload_id. ResumeUpload then writes each chunk at its Range offset into the
 * file named by that guid, and answers 201 once the file reaches the announced total size. All DAO
 * calls use the factory and transaction supplied by the caller.
 */
using Miletia.Dao;
using Miletia.Manager.Common.Domain.File;
using System.Web;
using System;
using System.IO;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Commands.Monitor;
using Miletia.FileTransfer.HttpCommon;
using Miletia.FileTransfer.Utils;
using Miletia.Common.IO;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Repository.File;

namespace Miletia.FileTransfer.Upload
{
	/// <summary>
	/// Fournisseur des méthodes d'upload. <see cref="UploadExtension"/> et <see cref="UploadHandler"/>
	/// </summary>
	internal class UploadProvider
	{
		private readonly DaoFactory factory;
		private readonly DaoTransaction transaction;

		/// <summary>
		/// Crée une nouvelle instance de <see cref="UploadProvider"/> avec la <see cref="DaoFactory"/> et la <see cref="DaoTransaction"/> associée
		/// </summary>
		public UploadProvider(DaoFactory factory, DaoTransaction transaction)
		{
			this.factory = factory;
			this.transaction = transaction;
		}

		/// <summary>
		/// Méthode appelé dans le cadre d'un transfert de type 'CheckModelUpload', cad avant le téléversement du fichier.
		/// </summary>
		public void CreateUpload(HttpResponseBase response, HttpRequestBase request)
		{
			// An absent Content-Disposition header gives an empty name, which CheckFileExtension
			// rejects.
			var filename = GetFilename(request.Headers["Content-Disposition"]);
			var fileAgent = GetFileAgentPoco(request);

			// A null anywhere in this chain leaves fileCommand null.
			var fileCommand = fileAgent?.Response?.Command?.BinaryCommand as DumpCommand;
			// A DumpCommand upload is accepted whatever its extension; any other upload must pass
			// the SecureFileExtensions list.
			if (!FileTransferUtils.CheckFileExtension(filename, out _) && fileCommand == null)
			{
				response.StatusCode = 400; //Aborted
				return;
			}

			string guid;
			if (fileAgent != null)
			{
				if (!string.IsNullOrWhiteSpace(filename))
				{
					// Type receives the extension with its dot, so report.zip gives .zip.
					fileAgent.Type = new FileInfo(filename).Extension;
					fileAgent.Filename = filename;
				}

				// An Id of 0 is treated as not yet saved, so the record is saved and committed at
				// once, before the response is sent.
				if (fileAgent.Id == 0)
				{
					factory.CreateDaoFileAgent(transaction).SaveOrUpdate(fileAgent);
					transaction.Commit();
				}

				guid = fileAgent.Guid.ToString();
			}
			else
			{
				// Without a FileAgentPoco a fresh guid is still handed out, but no record is tied
				// to it.
				guid = DaoFileBase<FileBasePoco, int>.GetNewGuidForFile().ToString();
			}

			// The agent sends its chunks to this URL, e.g. /upload?upload_id=<guid>, and
			// UploadHandler maps it to the file of that name in the repository.
			response.AppendHeader("Location", $"/upload?{"upload_id"}={guid}");
			response.StatusCode = 200;
		}

		/// <summary>
		/// Méthode appelé dans le cadre d'un transfert de type 'Resumable', cad lors du téléversement du fichier et ce, jusqu'à avoir tout téléversé.
		/// </summary>
		public void ResumeUpload(HttpResponseBase response, HttpRequestBase request, FileInfo file, Range range)
		{
			var downloadSpeedLimit = Convert.ToInt64(DaoManagerConfiguration.GetConfig("FileTransfer.Direct.Global.Speed.UploadLimit"));

			// The Range start is where the chunk is written. A chunk starting at 0 deletes any
			// existing file, so restarting from the first byte discards earlier content.
			var start = range.StartRange;
			// first byte : delete the existing file
			if (start == 0 && file.Exists)
				file.Delete();

			// Content-Length is the size of this chunk and bounds the read, while
			// X-Upload-Content-Length is the size of the whole file; a missing header converts to
			// 0.
			var remainingContentLength = Convert.ToInt64(request.Headers["Content-Length"]);
			var contentLength = Convert.ToInt64(request.Headers["X-Upload-Content-Length"]);

			// OpenOrCreate keeps the bytes already written, so later chunks add to the same file,
			// and FileShare.Read lets others read it in the meantime.
			using (var fileStream = new FileStream(file.FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
			{
				// The configured limit is scaled by 1024 before it is passed to ThrottledStream.
				var requestInputStream = new ThrottledStream(request.InputStream, downloadSpeedLimit * 1024);
				// Chunks are placed by their offset, not by arrival order, and writing past the
				// current end extends the file.
				fileStream.Seek(start, SeekOrigin.Begin);

				var buffer = new byte[1000000]; // read 1 MB file blocks
				while (remainingContentLength > 0)
				{
					// Each read takes at most 1000000 bytes or what is left of the chunk, so a
					// 2500000-byte chunk is read as 1000000, 1000000 and 500000.
					var len = requestInputStream.Read(buffer, 0, (int) Math.Min(1000000, remainingContentLength));
					// A stream that ends early stops the loop, leaving the file shorter than
					// announced, and the reply stays 200.
					if (len <= 0)
						break;
					fileStream.Write(buffer, 0, len);
					remainingContentLength -= len;
				}
			}

			// FileInfo caches Length from when it was created, so Refresh is needed to see the
			// bytes just written.
			file.Refresh();

			// Completion is judged by size alone: a 3000000-byte file sent as three 1000000-byte
			// chunks gets 200, 200 and then 201.
			if (file.Length == contentLength)
			{
				var fileAgent = GetFileAgentPoco(request);
				if (fileAgent != null)
				{
					fileAgent.Available = true;
					fileAgent.Size = file.Length;
				}

				response.StatusCode = 201; // upload complete
			}
			else
			{
				response.StatusCode = 200; // chunk has been uploaded
			}
		}

		/// <summary>
		/// Méthode appelée dans le cadre d'un transfert de type 'Simple', cad pour un téléversement avec stream direct.<br/>
		/// Seul les linux utilisent ce moyen, il ne peut pas y avoir de reprise dans ce cas.
		/// </summary>
		public void SimpleUpload(HttpResponseBase response, HttpRequestBase request)
		{
			throw new NotImplementedException("Use Resumable upload!");
		}

		/// <summary>
		/// Retourne le <see cref="FileAgentPoco"/> en fonction du <see cref="HttpRequestBase"/> actuelement reçu
		/// </summary>
		private FileAgentPoco GetFileAgentPoco(HttpRequestBase request) =>
			GetFileAgentPoco(new Guid(request.Params["commandguid"]), new Guid(request.Params["agentguid"]));

		/// <summary>
		/// Retourne le <see cref="FileAgentPoco"/> en fonction de la <see cref="Guid"/> de la commande et de l'agent
		/// </summary>
		private FileAgentPoco GetFileAgentPoco(Guid commandGuid, Guid agentGuid)
		{
			// The agent is found by its guid, and the file record by that agent and the command
			// guid.
			var daoFileAgent = factory.CreateDaoFileAgent(transaction);
			var agentPoco = factory.CreateDaoAgent(transaction).Get(agentGuid);

			var fileAgent = daoFileAgent.Get(agentPoco, commandGuid);
			// A record is created from the command only when none exists and a command guid was
			// given.
			if (fileAgent == null && commandGuid != Guid.Empty)
			{
				var daoCommandResponse = factory.CreateDaoCommandResponse(transaction);
				var command = factory.CreateDaoCommand(transaction).Get(commandGuid);
				// Only upload commands yield a new record; for any other command the result stays
				// null.
				if (command.BinaryCommand is ICommandUpload<IModelUpload> commandUpload)
				{
					var response = daoCommandResponse.Get(agentPoco, commandGuid);

					// The fresh guid becomes both the upload_id and the stored file name. Filename
					// starts as the upload command's path, and CreateUpload overwrites it when a
					// Content-Disposition name is present.
					var guid = DaoFileBase<FileBasePoco, int>.GetNewGuidForFile();
					fileAgent = new FileAgentPoco
					{
						Response = response,
						DateCreated = DateTime.Now,
						Filename = commandUpload.Model.Path,
						Guid = guid
					};

					// The command is linked to the record before the record is saved in the shared
					// transaction.
					fileAgent.Commands.Add(command);
					daoFileAgent.SaveOrUpdate(fileAgent);
				}
			}

			return fileAgent;
		}

		/// <summary>
		/// Retourne le nom du fichier, en fonction de la request Content-Disposition
		/// </summary>
		private string GetFilename(string contentDispositionHeader)
		{
			var filename = string.Empty;
			if (!string.IsNullOrEmpty(contentDispositionHeader))
			{
				{
					// Every ;-separated part is checked, so the last filename= part wins;
					// attachment; filename="a%20b.txt" yields a%20b.txt before unescaping.
					var headerParts = contentDispositionHeader.Split(';');
					foreach (var part in headerParts)
					{
						if (part.Trim().StartsWith("filename="))
						{
							// Keeps the text between the first and second = and removes every
							// double quote.
							filename = part.Split('=')[1].Replace("\"", "");
						}
					}
				}
			}

			// Percent escapes are decoded, so a%20b.txt becomes a b.txt; with no header the empty
			// name is returned.
			return Uri.UnescapeDataString(filename);
		}
	}
}
