/*
 * Fetches the tasks queued for the manager's GUID, collects their commands into a to-do list, then
 * runs them in order through the executor and sends each response. Both lists and their locks are
 * static, so they are shared by every instance and every pulse. ProcessCommands moves the to-do
 * commands into the process list while holding both locks, then keeps lockProcess for the whole
 * batch, so batches never run concurrently. The previous command's response value is passed to
 * DependsOn, which decides whether the next command is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Notification;
using Miletia.Common.Plugin;
using Miletia.Dao;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Dispatcher.Extensions;
using Miletia.Manager.Engine;

namespace Miletia.Manager.Dispatcher.Pulse
{
    public class TaskUtils
    {
        private readonly IExecutor executor;
        private readonly DaoFactory factory;
        private readonly DaoTransaction transaction;

        /// <summary>
        /// Static, so commands outlive the TaskUtils instance created for each pulse.
        /// </summary>
        private static readonly IList<ICommand<IModelCommand>> commandsTodo =
            new List<ICommand<IModelCommand>>();

        private static readonly IList<ICommand<IModelCommand>> commandsProcess =
            new List<ICommand<IModelCommand>>();

        /// <summary>
        /// ProcessCommands takes lockTodo before lockProcess; AddRetrievedCommands takes only
        /// lockTodo.
        /// </summary>
        private static readonly object lockTodo = new object();
        private static readonly object lockProcess = new object();

        public TaskUtils(IExecutor executor, DaoFactory factory, DaoTransaction transaction)
        {
            this.executor = executor;
            this.factory = factory;
            this.transaction = transaction;
        }

        public virtual bool GetTasksQueue()
        {
            bool @return = false;
            // Fetches the queued tasks of the server's own device entry, marked as the manager so
            // their responses are persisted.
            IList<Miletia.Common.Command.Task> tasks = new TaskProcessEngine().TaskGetQueue(this.transaction,
                DispatcherExtension.MANAGER_GUID,
                30,
                false,
                false,
                isManager: true);
            // Returns true only when at least one fetched task has commands; an empty queue, or
            // tasks without commands, give false and nothing runs.
            if (tasks.Count > 0)
            {
                if (tasks.Any(x => x.Commands.Count > 0))
                {
                    AddRetrievedCommands(tasks);
                    ProcessCommands();
                    @return = true;
                }
            }
            return @return;
        }

        private void AddRetrievedCommands(IEnumerable<Miletia.Common.Command.Task> tasks)
        {
            lock (lockTodo)
            {
                foreach (Miletia.Common.Command.Task task in tasks)
                {
                    Logger.GetLogger(this).Debug("This Task contain {0} commands", task.Commands.Count);

                    if (task.Commands.Count > 0)
                        Logger.GetLogger(this).Debug("List of received commands");

                    foreach (ICommand<IModelCommand> command in task.Commands)
                    {
                        Logger.GetLogger(this).Debug("-- {0}", command.GetType().Name);
                        commandsTodo.Add(command);
                    }
                }
            }
        }

        private void ProcessCommands()
        {
            lock (lockTodo)
                lock (lockProcess)
                {
                    // Commands another thread added to the to-do list since this thread's
                    // AddRetrievedCommands are moved as well, so one call can run commands fetched
                    // by a different pulse.
                    foreach (ICommand<IModelCommand> command in commandsTodo)
                        commandsProcess.Add(command);
                    commandsTodo.Clear();
                }

            Logger.GetLogger(this).Debug("Number of commands to process: {0}", commandsProcess.Count);

            lock (lockProcess)
            {
                // Reset for each batch, so a dependency is never checked against a result from an
                // earlier batch.
                IModel lastReturn = null;
                try
                {
                foreach (ICommand<IModelCommand> command in commandsProcess)
                {
                    Logger.GetLogger(this).Debug("Command to be processed: {0}", command.GetType().Name);
                    // A command that depends on the previous one is skipped when that result was
                    // missing, an error or a warning (the rule the agents follow too).
                    CommandResponse response = DependsOn.NotExecutedResponse(command, lastReturn);
                    if (response != null)
                    {
                        Logger.GetLogger(this).Info("Previous command is in error, command {0}, wasn't executed", command.GetType().Name);
                    }
                    else
                    {
                        response = executor.ExecuteCommand(command);
                    }
                    // The response of a skipped command also becomes lastReturn, so the next
                    // command's dependency check sees that response rather than the last executed
                    // one.
                    lastReturn = response.ResponseValue;

                    // Every command, executed or skipped, has its response sent.
                    executor.SendCommandResponse(response);

                    // When a blocking command returns an IModelCommand, the thread sleeps with
                    // Timeout.Infinite while still holding lockProcess. The finally block below is
                    // then never reached, so the process list is not cleared.
                    if (response.ResponseValue is IModelCommand && command is IBlockingCommand && (command as IBlockingCommand).IsBlocking())
                    {
                        Logger.GetLogger(this).Warn("Enter in infinite sleep");
                        Logger.GetLogger(this).Warn("command is IBlockingCommand :{0}", command is IBlockingCommand);
                        Logger.GetLogger(this).Warn("command as IBlockingCommand).IsBlocking() :{0}", (command as IBlockingCommand).IsBlocking());
                        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    }
                }
                }
                finally
                {
                Logger.GetLogger(this).Debug("Clear List of commands");
                // Cleared after the batch ran or stopped on an exception, so a command is never
                // run twice by a later pulse.
                commandsProcess.Clear();
                }
            }
        }
    }
}
