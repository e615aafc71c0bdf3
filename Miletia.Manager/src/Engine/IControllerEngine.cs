/*
 * Exposes one operation that checks a command for a given web guid, working with a
 * CommandResponsePoco.
 */
using Miletia.Common.Command;
using System;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Engine
{
	public interface IControllerEngine
	{
		void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse);
	}
}
