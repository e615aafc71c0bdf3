using System;
using System.Runtime.InteropServices;
using Miletia.Common.Agent;
using Miletia.Common.Adapter;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Common.Command;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Models;
using Miletia.Common.Models.Notification;

namespace Miletia.Adapter.Windows.Notification
{
    /// <summary>
    /// Client part of the NotificationAdapter.
    /// </summary>
    [Guid("EA3A7BAD-1121-479D-9780-E8A6323ED140")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public class NotificationAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        /// <summary>
        /// Gets the agent service.
        /// </summary>
        /// <value>The agent service.</value>
        public IExecutor AgentService { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Miletia.Adapter.Windows.Notification.NotificationAdapter"/> class.
        /// </summary>
        /// <param name="agentService">Agent service.</param>
        public NotificationAdapter(IExecutor agentService)
        {
            // The agent service is stored as given; a null value is not rejected here.
            this.AgentService = agentService;
        }

        /// <summary>
        /// Determines whether this instance is available.
        /// </summary>
        /// <returns><c>true</c> if this instance is available; otherwise, <c>false</c>.</returns>
        public bool IsAvailable() {
            // Always reports available, whatever the platform or agent state.
            return true; 
        }

        /// <summary>
        /// Executes the specified command and returns the associated model.
        /// </summary>
        /// <returns>The model.</returns>
        /// <param name="command">Command.</param>
        public IModel Do(ICommand<IModelCommand> command)
        {
            // Every branch below assigns this, so null is never returned.
            IModel returnValue = null;

            if (command != null)
            {
                // The command is matched by the GUID of its runtime type, compared upper-cased
                // because Guid.ToString() yields lower-case hex; a command of any other type, even
                // one with the same name, falls to the error branch.
                if (command.GetType().GUID.ToString().ToUpper() == NotificationCommand.GUID) {
                    returnValue = Notify();
                } 
                else
                {
                    Logger.GetLogger(this).Error("The command passed in parameters is not supported by NotificationAdapter");
                    // MessageNumber 11538433 marks an unsupported command and 11538434 a null one;
                    // callers receive these as results, so no exception leaves this method.
                    returnValue = new ModelError()
                    {
                        MessageNumber = 11538433,
                        Message = "The command passed in parameters is not supported by NotificationAdapter"
                    };
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The command passed in parameters is null");
                returnValue = new ModelError()
                {
                    MessageNumber = 11538434,
                    Message = "The command passed in parameters is null"
                };
            }

            return returnValue;
        }

        /// <summary>
        /// Notify this instance.
        /// </summary>
        private IModel Notify()
        {
            // Every supported command yields a fresh, empty NotificationModel; nothing from the
            // command is read.
            return new NotificationModel();
        }
    }
}
