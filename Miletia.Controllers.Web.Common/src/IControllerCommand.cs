/*
 * Contract with two members: one maps a command to a view string, the other takes a model command,
 * a Guid and a command response.
 */
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Controllers.Web.Common
{
    public interface IControllerCommand
    {
        string GetView(ICommand command);

        void CheckCommand(ICommand<IModelCommand> command, System.Guid webGuid, CommandResponsePoco commandResponse);
    }
}
