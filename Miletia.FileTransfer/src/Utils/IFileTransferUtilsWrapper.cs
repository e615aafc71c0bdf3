/*
 * Contract for checking a file-transfer command against a web Guid and a command response, and a
 * model download against an agent id and a task id.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.FileTransfer.Utils
{
    public interface IFileTransferUtilsWrapper
    {
        void CheckFileTransferCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse);

        void CheckModelDownload(IModelTransfer model, int agentId, int taskId);
    }
}
