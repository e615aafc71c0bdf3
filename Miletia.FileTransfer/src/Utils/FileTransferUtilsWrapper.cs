using System;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Web.Manager.Extension;

namespace Miletia.FileTransfer.Utils
{
	/// <summary>
	/// Embrace le <see cref="FileTransferUtils"/>, utilisé par les extensions ciblées par les menaces de sécurités
	/// </summary>
	public class FileTransferUtilsWrapper : IFileTransferUtilsWrapper
	{
		/// <summary>
		/// Embrace la méthode <see cref="FileTransferUtils.CheckFileTransferCommand"/>
		/// </summary>
		public void CheckFileTransferCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse) =>
			FileTransferUtils.CheckFileTransferCommand(command, webGuid, commandResponse);

		/// <summary>
		/// Embrace la méthode <see cref="FileTransferUtils.CheckModelDownload"/>
		/// </summary>
		public void CheckModelDownload(IModelTransfer model, int agentId, int taskId) =>
			FileTransferUtils.CheckModelDownload(model, agentId, taskId);
	}
}
