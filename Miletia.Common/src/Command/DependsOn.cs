using System;
using Miletia.Common.Models;
using Miletia.Common.Notification;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Values of a command's DependsOn: Previous makes it run only when the command before it
    /// did not end in an error or a warning.
    /// </summary>
    public static class DependsOn
    {
        public const int Previous = 1;

        /// <summary>
        /// The answer of a command that depends on the previous one when that one's result was
        /// missing, an error or a warning, or null when the command runs. The answer is itself a
        /// warning, so the dependent commands after it are not run either.
        /// </summary>
        public static CommandResponse NotExecutedResponse(ICommand<IModelCommand> command, IModel previousResult)
        {
            if (command.DependsOn != Previous ||
                !(previousResult == null || previousResult is IModelError || previousResult is IModelWarning))
            {
                return null;
            }

            return new CommandResponse
            {
                WebGuid = command.WebGuid,
                NotificationResponse = NotificationResponse.Agreed,
                Date = DateTime.Now,
                ResponseValue = new ModelNotExecuted
                {
                    MessageNumber = 2101255,
                    Message = "This command wasn't executed because previous command return an error."
                }
            };
        }
    }
}
