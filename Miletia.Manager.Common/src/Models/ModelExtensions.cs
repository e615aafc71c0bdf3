/*
 * Turns a command model into the response result sent back for it. The state comes from the
 * model's error or warning marker interfaces. The response type comes from its shell-output or
 * transfer interface, with a plain CommandResponseResult otherwise.
 */
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Models
{
    public static class ModelExtensions
    {
        public static CommandResponseResult GetResult<T>(this T model) where T : IModel
        {
            // The error marker is tested first, so a model that implements both IModelError and
            // IModelWarning is Failed.
            var responseResultState = (model is IModelError)
                ? CommandResponseResultState.Failed
                : (model is IModelWarning)
                    ? CommandResponseResultState.Warning
                    : CommandResponseResultState.OK;
            var shellModel = model as IShellOutputModel;
            if (shellModel != null)
                return new ShellCommandResponse(responseResultState, model)
                {
                    EncodingCodePage = shellModel.EncodingCodePage,
                    ExitCode = shellModel.ExitCode,
                    Output = shellModel.Output
                };

            var transferModel = model as IModelTransfer;
            if (transferModel != null)
                return new TransferCommandResponse(responseResultState, model)
                {
                    Name = transferModel.Name,
                    ResourceGuid = transferModel.ResourceGuid,
                    Size = transferModel.Size,
                    ModelName = model.GetType().Name
                };

            // These model types give no response at all. The test runs after the shell and
            // transfer checks, so one of them that implemented either interface would still get a
            // response.
            if (model is MailSendModel || model is PlayTemplateModel || model is PlayCommandOnAgentModel || model is DeployRuleModel || model is MoveGroupModel)
                return null;

            return new CommandResponseResult(responseResultState, model);
        }
    }
}
