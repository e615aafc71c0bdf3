/*
 * Prepares and tracks the commands a manager sends to agents, working on command and response
 * records loaded through a DaoFactory. ProcessAckCommands marks an agent's responses as
 * acknowledged inside one transaction and decides whether each one is persisted.
 * RemoveNotNeededCommands trims a pending list down to what may be sent now. UpdateCommandState
 * marks a response as started and runs its command through the controller engine obtained from
 * wrapperControllerEngine. It then uses RemoveCommandLink and PreviousCommandIsBlockingAndFailed
 * to decide whether a command's DependsOn link can be cleared. The DAO factory and the controller
 * wrapper are created in the constructor and can be replaced through the setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Common.Commands.Common;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Engine.EngineWrapper;

namespace Miletia.Manager.Engine
{
    public class CommandProcessEngine
    {
        /// <summary>
        /// Source of the DAOs used by ProcessAckCommands; created in the constructor and
        /// replaceable through SetDaoFactory, so each acknowledgement call uses whichever factory
        /// was set last.
        /// </summary>
        private DaoFactory daoFactory;

        /// <summary>
        /// Wrapper that CheckCommands asks for the controller engine on each call; it is public and
        /// can also be replaced through SetControllerEngine.
        /// </summary>
        public IWrapperControllerEngine wrapperControllerEngine;

        private readonly ILogger _logger;

        #region constructors

        /// <summary>
        /// CommandProcessEngine's constructor
        /// </summary>
        public CommandProcessEngine()
        {
            _logger = Logger.GetLogger(this);
            daoFactory = new DaoFactory();
            wrapperControllerEngine = new WrapperControllerEngine();
        }

        #endregion

        #region methods

        /// <summary>
        /// Process the acknowledge commands
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="agent"></param>
        /// <param name="commandsGuid"></param>
        /// <returns>true if the commands were correctly acknowledged otherwise false</returns>
        private bool ProcessAckCommands(DaoTransaction transaction, AgentPoco agent, IList<Guid> commandsGuid)
        {
            // Expects the transaction to have been begun by the public overload; every response
            // found is updated and then committed together, so a true result means one commit
            // covered the whole list.
            bool ret = false;

            if (agent != null && commandsGuid != null)
            {
                var daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);

                foreach (var guid in commandsGuid)
                {
                    // Responses are looked up by command guid scoped to this agent; guids with no
                    // matching response are skipped without logging and do not change the result.
                    var response = daoCommandResponse.GetFromWebGuid(guid, agent);
                    if (response != null)
                    {
                        // An already acknowledged response is left untouched, so acknowledging the
                        // same guid twice only logs a warning.
                        if (response.Ack)
                        {
                            _logger.Warn(string.Format("The command response for agent {0} with guid {1} has been already acknowledged",
                                agent.AgentIdentifier, guid));
                        }
                        else
                        {
                            // A response is persisted when its command is anything other than
                            // StartPersistantModeCommand, or when the agent's write filter is on
                            // with type "EWF". For example, a StartPersistantModeCommand acked by
                            // an agent with WriteFilterState false ends with Persisted false, and
                            // with an enabled EWF filter ends with Persisted true. A response with
                            // no command or no BinaryCommand relies on the filter check alone.
                            var isNotPersistantMode = response.Command?.BinaryCommand != null && !(response.Command.BinaryCommand is StartPersistantModeCommand);
                            var writeFilterState = agent.WriteFilterState && agent.WriteFilterType == "EWF";

                            response.Persisted = isNotPersistantMode || writeFilterState;
                            response.Ack = true;
                        }
                    }
                }

                // The commit runs even when no response was changed, so a list of guids that match
                // nothing still returns true.
                transaction.Commit();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Process the acknowledge commands
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="guid">agent's Guid</param>
        /// <param name="commandsGuid">commands to process</param>
        /// <returns>true if the commands were correctly acknowledged otherwise false</returns>
        public virtual bool ProcessAckCommands(DaoTransaction transaction, Guid guid, IList<Guid> commandsGuid)
        {
            // The result is false only when the agent guid is empty or the list is null; an
            // unknown agent, or a list made only of the all-F guid, still returns true.
            bool ret = false;

            Logger.GetLogger(this).Debug("Begin ProcessAckCommands process");

            if (guid != Guid.Empty && commandsGuid != null)
            {
                // When every entry equals the all-F guid, nothing is begun or read and the call
                // reports success; All is also true for an empty list, so an empty list takes this
                // path too.
                if (!commandsGuid.All(x => x == Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")))
                {
                    // The transaction is begun here and passed on, so the agent lookup and the
                    // response updates in the private overload share it.
                    transaction.Begin(false);

                    AgentPoco agent = daoFactory.CreateDaoAgent(transaction).Get(guid);
                    if (agent != null)
                    {
                        ret = ProcessAckCommands(transaction, agent, commandsGuid);
                    }
                    else
                    {
                        // An unknown agent is logged but reported as handled, and the transaction
                        // begun above is not committed in this method.
                        Logger.GetLogger(this).Error("Cannot ack commands for unknown agent : {0}", guid);
                        ret = true;
                    }
                }
                else
                {
                    ret = true;
                }
            }
            else
            {
                Logger.GetLogger(this).Error("is guid Guid.Empty : {0} - commandsGuid null : {1}", guid, commandsGuid);
            }

            Logger.GetLogger(this).Debug("End ProcessAckCommands process");

            return ret;
        }

        /// <summary>
        /// Update the state of a command 
        /// </summary>
        /// <param name="commandResponse"></param>
        /// <param name="command"></param>
        /// <param name="agent"></param>
        /// <param name="blockingCommand"></param>
        /// <param name="isManager"></param>
        /// <returns></returns>
        public virtual CommandPoco UpdateCommandState(CommandResponsePoco commandResponse, CommandPoco command,
            AgentPoco agent, CommandResponsePoco blockingCommand, bool isManager = false)
        {
            Logger.GetLogger(this).Debug("Begin UpdateCommandState process");

            #region update command state

            // The response is changed only when it is bound to an assigned task; the dependency
            // handling below runs either way, and the same command instance passed in is returned.
            if (commandResponse != null && commandResponse.TaskAssigned != null)
            {
                commandResponse.DateStart = DateTime.Now;
                commandResponse.ResponseState = ResponseState.Started;
                // The response counts as taken only when no blocking command was passed in; with a
                // blocking command it is started but not taken.
                commandResponse.Taken = blockingCommand == null;
                commandResponse.TaskAssigned.Running = true;
                // Count rises by one per call. For start and end persistent-mode commands it is
                // pulled back once it passes 4, so they hold at 4: a Count of 4 becomes 5 and
                // returns to 4, while other commands keep growing.
                commandResponse.Count++;
                if (isManager)
                {//only if we are in manager, (persisted flag concern only manager commands)
                    commandResponse.Persisted = true;
                }

                if (commandResponse.Count > 4)
                {
                    if (commandResponse.Command.BinaryCommand is StartPersistantModeCommand || commandResponse.Command.BinaryCommand is EndPersistantModeCommand)
                    {
                        commandResponse.Count--;
                    }
                }

                // CheckCommands catches any exception from the controller's check, so a rejected
                // command does not stop the state update.
                CheckCommands(command, commandResponse);
            }

            #endregion update command state

            #region remove command link

            if (command != null && command.BinaryCommand != null)
            {
                // A nonzero DependsOn marks a command still waiting on another one; only then is
                // the link examined and possibly cleared.
                if (command.BinaryCommand.DependsOn != 0)
                {
                    RemoveCommandLink(command, commandResponse, agent);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("command is null : {0}", command == null);
                if (command != null)
                {
                    Logger.GetLogger(this).Error("command.BinaryCommand is null : {0}", command.BinaryCommand == null);
                }
            }

            #endregion remove command link

            Logger.GetLogger(this).Debug("End UpdateCommandState process");

            return command;
        }

        /// <summary>
        /// It remove the link between the parent of a command and this command
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandResponse"></param>
        /// <param name="agent"></param>
        public void RemoveCommandLink(CommandPoco command, CommandResponsePoco commandResponse, AgentPoco agent)
        {
            Logger.GetLogger(this).Debug("Begin RemoveCommandLink process");

            // DependsOn is reset only when PreviousCommandIsBlockingAndFailed returns false. That
            // happens when the previous command is blocking and its last response for this agent
            // is in a state other than error, canceled, failed, timeout or started. It also
            // happens when the task has one command or none, when that command's responses are
            // null, or when the command is not found in its task.
            if (!PreviousCommandIsBlockingAndFailed(commandResponse, agent))
            {
                if (command != null && command.BinaryCommand != null)
                {
                    command.BinaryCommand.DependsOn = 0;
                }
                else
                {
                    Logger.GetLogger(this).Error("is command null ? : {0} ", command == null);
                    if (command != null)
                    {
                        Logger.GetLogger(this).Error("is command.BinaryCommand null ? : {0} ", command.BinaryCommand == null);
                    }
                }
            }
            Logger.GetLogger(this).Debug("End RemoveCommandLink process");
        }

        /// <summary>
        /// Check the command format
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandResponse"></param>
        /// <returns></returns>
        public bool CheckCommands(CommandPoco command, CommandResponsePoco commandResponse)
        {
            Logger.GetLogger(this).Debug("Begin CheckCommands process");

            bool ret;

            if (command != null && command.BinaryCommand != null)
            {
                // The engine is fetched from the wrapper on every call, so a wrapper set through
                // SetControllerEngine takes effect at once.
                var controllerEngine = wrapperControllerEngine.GetInstance();
                // True means only that the controller check did not throw; an exception of any
                // type is swallowed and turned into false.
                try
                {
                    controllerEngine.CheckCommand(command.BinaryCommand, command.Guid, commandResponse);
                    ret = true;
                }
                catch { ret = false; }
            }
            else
            {
                Logger.GetLogger(this).Error("is command null ? : {0}", command == null);
                if (command != null)
                {
                    Logger.GetLogger(this).Error("is command.binaryCommand null ? : {0}", command.BinaryCommand == null);
                }
                ret = false;
            }

            Logger.GetLogger(this).Debug("End CheckCommands process");

            return ret;
        }

        /// <summary>
        /// Remove all the command that we don't want to send to the agent
        /// </summary>
        /// <param name="commandResponses"></param>
        /// <returns></returns>
        public virtual IList<CommandResponsePoco> RemoveNotNeededCommands(IList<CommandResponsePoco> commandResponses)
        {
            Logger.GetLogger(this).Debug("Begin RemoveNotNeededCommands process");

            // A new list is always returned, empty for null or empty input, and the input list
            // itself is not modified.
            IList<CommandResponsePoco> commandlist = new List<CommandResponsePoco>();

            if (commandResponses != null && commandResponses.Count != 0)
            {
                //First, lets pass priority command if found
                var firstPriorityCommand = commandResponses.FirstOrDefault(x => x.Command != null && x.Command.BinaryCommand is IPriorityCommand);
                if (firstPriorityCommand != null)
                {
                    commandlist.Add(firstPriorityCommand);//first priority command add to list to be passed first
                }

                // The first priority command goes to the front, then responses are copied in order
                // up to and including the first blocking one. Example: [N1, P1, N2, B1, N3] yields
                // [P1, N1, N2, B1]; P1 is skipped in the loop as already added and N3 is dropped
                // after B1. A priority command placed after the blocking one is still sent first:
                // [B1, P1] yields [P1, B1].
                foreach (CommandResponsePoco response in commandResponses)
                {
                    if (response != null)
                    {
                        if (response.Command != null && response.Command.BinaryCommand != null)
                        {
                            if (response.Command.BinaryCommand is IBlockingCommand)
                            {
                                commandlist.Add(response);
                                //Stop at the first blocking command
                                break;
                            }
                            else
                            {
                                //Skip the priority command already added previously
                                if (response.Command.BinaryCommand is IPriorityCommand && commandlist.Contains(response))
                                {
                                    // Only a priority command already in the list is skipped; any
                                    // later priority command is added in its normal place.
                                    continue;
                                }

                                commandlist.Add(response);
                            }

                        }
                        else
                        {
                            // A response without a command or BinaryCommand is left out of the
                            // result and only logged.
                            Logger.GetLogger(this).Error("is response.Command null ? : {0} ", response.Command == null);
                            if (response.Command != null)
                            {
                                Logger.GetLogger(this).Error("is response.Command.BinaryCommand null ? : {0} ", response.Command.BinaryCommand == null);
                            }
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("commandResponses contains null CommandResponsePoco");
                    }
                }
            }

            Logger.GetLogger(this).Debug("End RemoveNotNeededCommands process");

            return commandlist;
        }

        /// <summary>
        /// Check if the previous command is blocking and failed
        /// </summary>
        /// <param name="response"></param>
        /// <param name="agent"></param>
        /// <returns></returns>
        public bool PreviousCommandIsBlockingAndFailed(CommandResponsePoco response, AgentPoco agent)
        {
            Logger.GetLogger(this).Debug("Begin PreviousCommandIsBlockingAndFailed process");

            // True keeps a dependency link in place; false lets RemoveCommandLink clear it.
            bool ret = false;
            // Each flag is computed only when every level above it is non-null, so the checks
            // never dereference a null; the flags also choose which error lines are logged below.
            bool isResponseNull = response == null;
            bool isCommandNull = false;
            bool isTaskNull = false;
            bool isCommandsNull = false;

            if (!isResponseNull)
            {
                isCommandNull = response.Command == null;
            }

            if (!isResponseNull && !isCommandNull)
            {
                isTaskNull = response.Command.Task == null;
            }

            if (!isResponseNull && !isCommandNull && !isTaskNull)
            {
                isCommandsNull = response.Command.Task.Commands == null;
            }

            // A task with one command or none gives false; this else branch also logs the flag
            // lines when every flag is false and only the count check failed.
            if (!isResponseNull && !isCommandNull && !isTaskNull && !isCommandsNull && response.Command.Task.Commands.Count > 1)
            {
                // previous counts the commands before the matching one, so Commands[previous - 1]
                // is the one just before it. Example: with commands [A, B, C] and the response for
                // C, previous reaches 2 and B is checked. If no command matches the response's Id,
                // the loop ends and the result stays false.
                int previous = 0;
                foreach (var command in response.Command.Task.Commands)
                {
                    if (command.Id != response.Command.Id)
                    {
                        previous++;
                    }
                    else
                    {
                        //If it is the first command, use the first one
                        if (previous < 1)
                        {
                            // For the first command of the task, previous is raised to 1, so
                            // Commands[0] (the command itself) is the one checked.
                            previous = 1;
                        }

                        var previousCommand = response.Command.Task.Commands[previous - 1];
                        if (previousCommand.BinaryCommand is IBlockingCommand)
                        {
                            if (previousCommand.Responses != null)
                            {
                                // The last non-null response assigned to this agent decides the
                                // outcome; responses for other agents are ignored.
                                CommandResponsePoco PreviousCommand = previousCommand.Responses.LastOrDefault(x => x != null && x.TaskAssigned != null && x.TaskAssigned.Agent != null && x.TaskAssigned.Agent.Id == agent.Id);
                                // Any of these five states keeps the link. Any other state, or no
                                // response for this agent, leaves the result false.
                                if (PreviousCommand != null && (PreviousCommand.ResponseState == ResponseState.Error
                                    || PreviousCommand.ResponseState == ResponseState.Canceled
                                    || PreviousCommand.ResponseState == ResponseState.Failed
                                    || PreviousCommand.ResponseState == ResponseState.Timeout
                                    || PreviousCommand.ResponseState == ResponseState.Started))
                                {
                                    ret = true;
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error("PreviousCommand.response is null !");
                            }
                        }
                        else
                        {
                            // A previous command that is not blocking also returns true, so the
                            // link is kept in that case as well.
                            ret = true;
                        }
                        break;
                    }
                }
            }
            else
            {
                Logger.GetLogger(this).Error("is response null ? : {0}", isResponseNull);
                if (!isResponseNull)
                {
                    Logger.GetLogger(this).Error("is Response.Command null ? : {0}", isCommandNull);
                }

                if (!isCommandNull && !isResponseNull)
                {
                    Logger.GetLogger(this).Error("is Response.Command.Task null ? : {0}", isTaskNull);
                }

                if (!isResponseNull && !isCommandNull && !isTaskNull)
                {
                    Logger.GetLogger(this).Error("is Response.Command.Task.Commands null ? : {0}", isCommandsNull);
                }
            }


            Logger.GetLogger(this).Debug("End PreviousCommandIsBlockingAndFailed process");

            return ret;
        }

        /// <summary>
        /// Duplicate a command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public virtual CommandPoco DuplicateCommand(CommandPoco command)
        {
            CommandPoco commandPoco = null;

            if (command != null)
            {
                // Only CommandType and Guid are copied, so the duplicate shares the source's Guid
                // and every other property keeps its default.
                commandPoco = new CommandPoco
                {
                    CommandType = command.CommandType,
                    Guid = command.Guid
                };

                if (command.BinaryCommand != null)
                {
                    // The copy gets the result of Utils.Clone; when the source has no
                    // BinaryCommand, the copy is returned without one.
                    commandPoco.BinaryCommand = Utils.Clone(command.BinaryCommand);
                }
                else
                {
                    Logger.GetLogger(this).Error("The command.BinaryCommand can't be duplicated because the command.BinaryCommand is null");
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The Command can't be duplicated because the Command is null");
            }

            // Null only when the input command is null.
            return commandPoco;
        }

        #endregion

        #region setters

        /// <summary>
        /// Set the Dao factory to use
        /// </summary>
        /// <param name="daoFactory"></param>
        public void SetDaoFactory(DaoFactory daoFactory)
        {
            // Takes effect from the next ProcessAckCommands call, which builds its DAOs from this
            // factory.
            this.daoFactory = daoFactory;
        }

        public void SetControllerEngine(IWrapperControllerEngine controllerEngine)
        {
            wrapperControllerEngine = controllerEngine;
        }

        #endregion
    }
}
