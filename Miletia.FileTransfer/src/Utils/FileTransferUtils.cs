/*
 * Rewrites the transfer models sent to or received from agents, and tests file names against the
 * configured extension list. CheckModelDownload points a download model at the download route with
 * the agent, task and resource ids, and fills a missing hash or name from the file record.
 * CheckModelUpload points an upload model at the resumable upload route. CheckFileExtension
 * applies the SecureFileExtensions setting. The URL builders read HttpContext.Current, so they
 * need a current web request.
 */
using Miletia.Dao;
using Miletia.Dao.Repository.File;
using Miletia.Manager.Common.Domain.File;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;
using System.IO;
using System;
using System.Linq;
using System.Configuration;
using System.Web;

namespace Miletia.FileTransfer.Utils
{
	/// <summary>
	/// Classe utilitaire commune pour les fonctionnalités de FileTransfer
	/// </summary>
	public static partial class FileTransferUtils
	{
		/// <summary>
		/// Appelé pour surcharger le <see cref="IModelTransfer"/> qui viient d'être renvoyé par l'agent
		/// </summary>
		public static void CheckModelDownload(IModelTransfer model, int agentId, int taskId)
		{
			// A resource id of 0 leaves the model untouched, including its path.
			if (model.RessourceId == 0)
				return;

			var externalHttpsAdress = ManagerUtils.GetExternalHttpsAddress(HttpContext.Current.Request.Url.Host) + "/download";

			// Builds the URL that the download route parses, e.g. <external https
			// address>/download/7/0/12 for agent 7, task 0 and file 12.
			model.Path = $"{externalHttpsAdress}/{agentId}/{taskId}/{model.RessourceId}";

			// When the hash and the name are both present, the database is not read and Size keeps
			// its current value.
			if (string.IsNullOrWhiteSpace(model.Hash) == false && string.IsNullOrEmpty(model.Name) == false)
				return;

			using (var daoContextRO = DaoContext.Create(true))
			{
				var daoFileBase = daoContextRO.Create<DaoFileBase>();
				var fileBasePoco = daoFileBase.Get(model.RessourceId);

				if (fileBasePoco == null)
					return;

				if (string.IsNullOrWhiteSpace(model.Hash))
					model.Hash = fileBasePoco.Checksum;

				if (string.IsNullOrEmpty(model.Name))
					model.Name = fileBasePoco.Filename;

				// Once the record is read, Size is always overwritten, unlike the hash and the
				// name.
				model.Size = fileBasePoco.TotalSize;
			}
		}

		/// <summary>
		/// Appelé pour surcharger le <see cref="IModelUpload"/> qui devra être utilisé par le web afin d'uploader le. <br/>
		/// L'appel est fait dans le web (de <see cref="FileTransferUtilsWrapper"/>) pour pouvoir accéder au httpContext
		/// </summary>
		private static void CheckModelUpload(IModelTransfer model, Guid webGuid, AgentPoco agent)
		{
			var externalHttpsAdress = ManagerUtils.GetExternalHttpsAddress(HttpContext.Current.Request.Url.Host);

			// UploadProvider turns the commandguid and agentguid query values back into the
			// agent's file record.
			model.Path = $"{externalHttpsAdress}/upload/?resumable=1&commandguid={webGuid}&agentguid={agent.AgentIdentifier}";
		}

		/// <summary>
		/// Fonction qui vérifie l'extension du fichiers à télécharger.
		/// </summary>
		/// <param name="fileName">Nom du fichier</param>
		/// <param name="allowedExtensions">Liste des extension valides</param>
		/// <returns></returns>
		public static bool CheckFileExtension(string fileName, out string allowedExtensions)
		{
			var strExtensions = ConfigurationManager.AppSettings["SecureFileExtensions"];
			// An empty or missing setting gives an empty list, which allows every extension;
			// otherwise entries are split on commas and empty ones are dropped.
			var extensionsList = string.IsNullOrWhiteSpace(strExtensions) ? Array.Empty<string>() : strExtensions.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
			// The out text is meant for display: the localized word for all when the list is
			// empty, otherwise the entries joined with commas.
			allowedExtensions = extensionsList.Length == 0 ? Localization.Instance["Common_All"].ToLowerInvariant() : string.Join(", ", extensionsList);

			// A blank name is always refused, even when every extension is allowed.
			if (string.IsNullOrWhiteSpace(fileName))
				return false;

			var fileExtension = Path.GetExtension(fileName);
			// A name with no extension is accepted even when a list is configured.
			if (string.IsNullOrWhiteSpace(fileExtension))
				return true;

			// Entries are trimmed and compared without regard to case, with the leading dot
			// included. A setting of .exe, .ZIP therefore accepts report.zip, while an entry
			// written as zip without a dot matches nothing.
			return (extensionsList.Length == 0 || extensionsList.Any(x => fileExtension.Equals(x.Trim(), StringComparison.InvariantCultureIgnoreCase)));
		}
	}
}
