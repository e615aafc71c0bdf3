using System;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.FileTransfer.Utils
{
	public static partial class FileTransferUtils
	{
		/// <summary>
		/// Appelé par le web avant l'envoi d'une commande de transfert : une commande d'upload reçoit l'adresse d'upload du manager,
		/// une commande de download l'adresse de téléchargement de son fichier.
		/// </summary>
		public static void CheckFileTransferCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
		{
			var taskAssigned = commandResponse?.TaskAssigned;
			if (taskAssigned?.Agent == null)
				return;

			if (command is ICommandUpload<IModelUpload> commandUpload)
				CheckModelUpload(commandUpload.Model, webGuid, taskAssigned.Agent);
			else if (command is ICommandDownload<IModelTransfer> commandDownload)
				CheckModelDownload(commandDownload.Model, taskAssigned.Agent.Id, taskAssigned.Task?.Id ?? 0);
		}
	}
}
