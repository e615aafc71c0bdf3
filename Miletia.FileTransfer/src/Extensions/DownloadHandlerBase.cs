using System;
using System.Linq;
using System.Web.Routing;
using Miletia.Manager.Common.Domain.File;
using Miletia.Dao;
using Miletia.FileTransfer.Queue;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.FileTransfer.Extensions
{
	/// <summary>
	/// Handler de téléchargement pour les assets WB, web doit gérer la sécurité et récupérer les fichiers dans le rep spéficié.
	/// </summary>
	public abstract class DownloadHandlerBase
	{
		protected static readonly Guid InternalGuid = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"); //  Internal file to download

		private readonly RouteData routeData;

		protected DownloadHandlerBase(RouteData routeData)
		{
			this.routeData = routeData;
		}

		/// <summary>
		/// Retourne la route associé à l'agentId
		/// </summary>
		protected int GetAgentIdFromRoute()
		{
			if (!routeData.Values.ContainsKey(DownloadExtension.agentIdParam))
				throw new ArgumentException("The agentId parameter is missing");

			int.TryParse(string.Format("{0}", routeData.Values[DownloadExtension.agentIdParam]), out var agentId);

			return agentId;
		}

		/// <summary>
		/// Retourne la route associé au fileId
		/// </summary>
		protected int GetFileIdFromRoute()
		{
			if (!routeData.Values.ContainsKey(DownloadExtension.fileIdParam))
				throw new ArgumentException("The fileId parameter is missing");

			int.TryParse(string.Format("{0}", routeData.Values[DownloadExtension.fileIdParam]), out var fileId);

			return fileId;
		}

		/// <summary>
		/// Retourne un <see cref="FileBasePoco"/> du fichier spécifié par <paramref name="fileId"/> si le fichier est présent pour le download.
		/// </summary>
		protected FileBasePoco GetFileIfFileAvailableForDownload(DaoContext daoContext, int fileId)
		{
			if (!routeData.Values.ContainsKey(DownloadExtension.agentIdParam))
				throw new ArgumentException("The agentId parameter is missing");

			if (!routeData.Values.ContainsKey(DownloadExtension.taskIdParam))
				throw new ArgumentException("The taskId parameter is missing");

			FileBasePoco fileData = null;

			int.TryParse(string.Format("{0}", routeData.Values[DownloadExtension.agentIdParam]), out var agentId);
			int.TryParse(string.Format("{0}", routeData.Values[DownloadExtension.taskIdParam]), out var taskId);

			if (agentId > 0 && taskId <= 0 && fileId > 0) //Simple download
			{
				if (FileDownloadEngine.Instance.CheckDownload(taskId, fileId, agentId))
				{
					fileData = daoContext.Create<DaoFileEngine>().Get(fileId);
				}
			}
			else if (agentId > 0 && taskId >= 0 && fileId > 0) //Direct download from task
			{
				if (daoContext.CreateTaskAssigned().IsAgentDownloading(agentId, taskId))
				{
					fileData = daoContext.Create<DaoFileBase>().Get(fileId);
				}
			}

			else if (agentId < 0 && taskId < 0 && fileId == -1) //Internal Auto Download, return internalPoco
			{
				var autoDownload = daoContext.Create<DaoAutoDownload>();
				var autoDLPoco = autoDownload.Find(agentId, taskId).FirstOrDefault();

				if (autoDLPoco != null)
				{
					daoContext.ReadOnly = false;
					
					autoDLPoco.DownloadCounter++;
					autoDownload.Update(autoDLPoco);

					fileData = new FileBasePoco { Guid = InternalGuid };
				}
			}
			else if (agentId == -2 && taskId == -1 && fileId > 0) //Security Remediation Script - accepted when a monitoring rule's template uses this file
			{
				var remediationFile = daoContext.Create<DaoFileBase>().Get(fileId);
				if (remediationFile != null && remediationFile.Commands.Any(x => x.Task is TemplatePoco template && template.NbMonitoringRules > 0))
				{
					fileData = remediationFile;
				}
			}

			return fileData;
		}
	}
}
