using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Manager.Common.Domain.File;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Common.Commands.GeneralConfiguration;
using System.IO;
using Miletia.Manager.Common.Domain.Tasks;
using System;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Monitoring;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using Miletia.Controllers.Web.Common.Data;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Models.Common;
using NHibernate;

namespace PublisherEngine
{
    using Miletia.Async;
    using Miletia.Async.Events;
    using Miletia.Async.Tasks;
    using Miletia.Common;
    using Miletia.Common.AutomaticPolicies;
    using Miletia.Common.Commands;
    using Miletia.Common.Commands.Common;
    using Miletia.Common.Commands.Monitoring;
    using Miletia.Common.Models.Common;
    using Miletia.Manager.AutomaticPolicies;
    using Miletia.Manager.AutomaticPolicies.TriggersData;
    using Miletia.Manager.Commands;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.Tasks;
    using Miletia.Common.Command;
    using Miletia.Common.Models;
    using Miletia.Common.Web;

    /// <summary>
    /// Publishes tasks to agents inside a DaoTransaction: saves the task, creates one command
    /// response per agent and command, links uploaded or downloaded files, schedules obsolescence
    /// on the manager agent and fires the TaskPublished policy trigger. Not thread-safe; one
    /// instance per transaction.
    /// </summary>
    public class Publisher
    {
        private DaoFactory daoFactory;
        private IWrapperEventManager eventManager;
        private GlobalCommon globalCommon;
        private readonly HttpRequestBase request;
        private readonly DataSession dataSession;
        private readonly DaoTransaction transaction;
        /// <summary>
        /// Fixed all-F guid identifying the central manager agent; obsolete-task and policy
        /// commands are published to the agent stored under this guid.
        /// </summary>
        private readonly Guid MANAGER_GUID = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");

        /// <summary>
        /// Constructor for Publisher.
        /// </summary>
        /// <param name="request">request - An HTTP request.</param>
        /// <param name="transaction">transaction - Not necessary anymore. Can alos be given by &quot;null&quot;.</param>
        /// <param name="dataSession">dataSession - Class which is the source of all data session shared in application.</param>
        public Publisher(DaoTransaction transaction, HttpRequestBase request = null, DataSession dataSession = null)
        {
            daoFactory = new DaoFactory();
            globalCommon = GlobalCommon.Instance;

            // Assign the transaction
            this.transaction = transaction;

            // Assign web informations
            this.request = request;
            this.dataSession = dataSession;

            eventManager = new WrapperEventManager();
        }

        /// <summary>
        /// Assign a type of publisher
        /// </summary>
        public PublisherType PublisherType { get; set; }

        /// <summary>
        /// Assign the id of the entity publisher
        /// </summary>
        public int PublisherId { get; set; } 

        #region Publish Task

        /// <summary>
        /// Create a command response for each command created by the user
        /// </summary>
        /// <param name="taskAssigned">The taskAssigned where we will link the command response</param>
        /// <param name="task">The task containing the command to link to the command response</param>
        /// <returns>Boolean indicating if a command response couldn't be created</returns>
        public bool CreateCommandsResponses(TaskAssignedPoco taskAssigned, TaskPoco task)
        {
            // Starts false so that a null task or null command list reports failure.
            bool created = false;
            if (task != null && task.Commands != null)
            {
                // Success starts true only if at least one non-null command exists; a task whose
                // commands are all null therefore returns false even though nothing failed.
                bool allCreated = task.Commands.Count(x => x != null) > 0;
                foreach (CommandPoco command in task.Commands)
                {
                    if (command != null)
                    {
                        // created is overwritten per command and then replaced by allCreated after the loop,
                        // so only allCreated carries the aggregated result.
                        created = this.CreateCommandResponse(taskAssigned, command);
                        if (!created)
                        {
                            Logger.GetLogger(this).Error("Can't create the command response for the command : {0}", command.CommandType);
                            allCreated = false;
                        }
                    }

                }
                // One failing command makes the whole result false, but the remaining commands
                // still get their responses created.
                created = allCreated;
            }
            else
            {
                Logger.GetLogger(this).Error("The task is null, can't create the commands responses");
            }
            return created;
        }

        /// <summary>
        /// Create a command response for a specific task
        /// </summary>
        /// <param name="taskAssigned">The taskAssigned where we will link the command response</param>
        /// <param name="command">The task containing the command to link to the command response</param>
        /// <returns>Boolean indicating if we have succeed create the command response</returns>
        public bool CreateCommandResponse(TaskAssignedPoco taskAssigned, CommandPoco command)
        {
            bool result = false;
            if (command != null && taskAssigned != null)
            {
                // The response is attached to the command's Responses collection as well as saved,
                // so both sides of the association are consistent within the session.
                CommandResponsePoco commandResponsePoco = new CommandResponsePoco { TaskAssigned = taskAssigned, Command = command };
                command.Responses.Add(commandResponsePoco);

                // A task scheduled in the future gets NotExecutedYet; a task with no Task
                // reference or a past or current schedule is Pending immediately.
                if (taskAssigned.Task != null && taskAssigned.Task.DateScheduled > DateTime.Now)
                {
                    commandResponsePoco.ResponseState = ResponseState.NotExecutedYet;
                }
                else
                {
                    commandResponsePoco.ResponseState = ResponseState.Pending;
                }

                DaoCommandResponse daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);
                daoCommandResponse.Save(commandResponsePoco);

                // The response is saved before the file or agent side effects, because
                // FileAgentPoco references it.
                result = UpdatesFromCommand(taskAssigned, command, commandResponsePoco);
            }
            else
            {
                Logger.GetLogger(this).Error("Can't create the command reponse");
                Logger.GetLogger(this).Error("The taskAssigned is null : {0}", taskAssigned == null);
                Logger.GetLogger(this).Error("The command is null : {0}", command == null);
            }
            return result;
        }

        /// <summary>
        /// Make some change depending of the command deal with
        /// </summary>
        /// <param name="taskAssigned">The taskAssigned where we will link the command response</param>
        /// <param name="command">The command containing the binaryCommand to check</param>
        /// <returns>Boolean indicating if the task has been updated or not</returns>
        private bool UpdatesFromCommand(TaskAssignedPoco taskAssigned, CommandPoco command, CommandResponsePoco commandResponse)
        {
            // Returns true for commands needing no side effect; false only when a needed model,
            // resource or file record is missing.
            bool updated = false;
            if (command.BinaryCommand != null)
            {
                // Upload commands produce a new FileAgentPoco per response, so each agent upload
                // is tracked separately.
                if (command.BinaryCommand is ICommandUpload<IModelUpload>)
                { // Deal with files upload (ir file update)
                    var commandUpload = command.BinaryCommand as ICommandUpload<IModelUpload>;
                    if (commandUpload.Model != null)
                    {
                        FileAgentPoco fileAgent = new FileAgentPoco
                        {
                            Response = commandResponse,
                            DateCreated = DateTime.Now,
                            Filename = commandUpload.Model.Path,
                            Size = commandUpload.Model.Size,
                            Guid = Guid.NewGuid(), // We want a new guid in order to load the new version of the file
                        };
                        fileAgent.Commands.Add(command);
                        DaoFileAgent daoFileAgent = daoFactory.CreateDaoFileAgent(transaction);
                        daoFileAgent.Save(fileAgent);
                        updated = true;
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("The model of the upload command is null");
                    }
                }
                else if (command.BinaryCommand.Model is IModelTransfer) // Deal with files to download ; the resourceId has just the field filled because whe have an upload on agent and we want to associate it to the command 
                {
                    IModelTransfer imodel = command.BinaryCommand.Model as IModelTransfer;
                    if (imodel.RessourceId > 0)
                    {
                        DaoFileBase daoFileBase = daoFactory.CreateDaoFileBase(transaction);
                        FileBasePoco fileBase = daoFileBase.Get(imodel.RessourceId);
                        if (fileBase != null)
                        {
                            fileBase.Commands.Add(command);
                            // Linking the command to the file lets the file record know which
                            // commands deploy it.
                            daoFileBase.Update(fileBase);

                            updated = true;
                        }
                        else
                        {
                            Logger.GetLogger(this).Error("The FileBasePoco related to resourceId {0} is null", imodel.RessourceId);
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("The resourceId is not valid");
                    }
                }
                else if (command.BinaryCommand is StartPersistantModeCommand || command.BinaryCommand is EndPersistantModeCommand)
                {
                    // Assumes taskAssigned.Agent is non-null; a null agent would throw here.
                    AgentPoco agent = taskAssigned.Agent;
                    // Start sets the flag true and End sets it false, recording the persistence
                    // mode the agent will enter.
                    agent.IsInPersistanceFuture = command.BinaryCommand is StartPersistantModeCommand;
                    var daoAgent = daoFactory.CreateDaoAgent(transaction);
                    daoAgent.Update(agent);

                    updated = true;
                }
                else if (command.BinaryCommand is ConfigurationFtpUpdateCommand)
                {
                    FtpUpdateModel model = command.BinaryCommand.Model as FtpUpdateModel;
                    if (model != null)
                    {
                        if (model.DoByLibrary && !string.IsNullOrEmpty(model.FullPath))
                        {
                            // FullPath is expected as "download/<id>", e.g. "download/42" gives
                            // resource 42; any other non-numeric text makes int.Parse throw.
                            int resourceId = int.Parse(model.FullPath.Replace("download/", ""));
                            if (resourceId > 0)
                            {
                                DaoFileBase daoFileBase = daoFactory.CreateDaoFileBase(transaction);
                                FileBasePoco fileBase = daoFileBase.Get(resourceId);
                                if (fileBase != null)
                                {
                                    fileBase.Commands.Add(command);
                                    daoFileBase.Save(fileBase);

                                    updated = true;
                                }
                                else
                                {
                                    Logger.GetLogger(this).Error("The FileBasePoco related to resourceId {0} is null", resourceId);
                                }
                            }
                            else
                            {
                                Logger.GetLogger(this).Error("The resourceId is not valid");
                            }
                        }
                        else
                        {
                            // FTP updates not done through the library, or with no path, need no
                            // file link and count as success.
                            updated = true;
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("The FtpUpdatemodel is null");
                    }
                }
                else
                {
                    // Every other command type needs no extra persistence.
                    updated = true;
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The binaryCommand is null");
            }
            return updated;
        }

        /// <summary>
        /// Used when we want to publish a task from the web UI to all agents subscribed
        /// </summary>
        /// <param name="task">the task to publish</param>
        /// <returns>if we have succeed or not to publish the task</returns>
        public bool PublishTaskWeb(TaskPoco task)
        {
            bool result = false;
            if (task != null)
            {
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);

                // Publishes to every known agent; with no agents nothing is published and false is
                // returned.
                IList<Guid> agentList = daoAgent.GetAllGuid();
                if (agentList != null && agentList.Count > 0)
                {
                    result = PublishTaskWeb(task, agentList);
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Can't publish a task is null");
            }
            return result;
        }
        /// <summary>
        /// Used when we want to publish a task from the web UI to a list of agents
        /// </summary>
        /// <param name="task">the task to publish</param>
        /// <param name="agents">the list of the agents's guid</param>
        /// <returns>if we have succeed or not to publish the task</returns>
        public bool PublishTaskWeb(TaskPoco task, IEnumerable<Guid> agents)
        {
            bool result = false;

            // Without an open session nothing is published and false is returned.
            if (transaction != null && transaction.Session != null)
            { // flush only on commit
                // Flushing only on commit keeps NHibernate from writing half-built tasks and
                // responses while queries run during publication.
                transaction.Session.FlushMode = FlushMode.Commit;

                if (agents != null)
                {
                    IList<AgentPoco> agentsList = new List<AgentPoco>();
                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
                    // A single target is also looked up by its previous id, covering an agent that
                    // has never synchronized; for several targets unknown guids give null entries,
                    // which the list overload skips.
                    if (agents.Count() == 1)
                    {
                        AgentPoco agentPoco = daoAgent.Get(agents.First());

                        // The agent has never synchronized with the WebServer
                        if (agentPoco == null)
                        {
                            agentPoco = daoAgent.GetFromPreviousID(agents.First());
                        }

                        agentsList.Add(agentPoco);
                    }
                    else
                    {
                        foreach (Guid agentGuid in agents)
                        {
                            AgentPoco agent = daoAgent.Get(agentGuid);

                            agentsList.Add(agent);
                        }
                    }

                    result = PublishTaskWeb(task, agentsList);

                    // reset flush mode
                    transaction.Session.FlushMode = FlushMode.Auto;

                    if (eventManager != null)
                    {
                        // Refreshes the web console counters affected by a new assignment.
                        eventManager.Update(AsyncEventType.TasksNumberAssignedToAgent,
                        AsyncEventType.RequestsNumberMade,
                        AsyncEventType.TasksInRunningAgents,
                        AsyncEventType.CommandsTerminated);
                    }
                    else
                    {
                        // Without an event manager the publication still happened but is reported
                        // as failed.
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Used when we want to publish a task from the web UI to an agent
        /// </summary>
        /// <param name="task">the task to publish</param>
        /// <param name="agent">the agent where the task has to be publish</param>
        /// <returns>if we have succeed or not to publish the task</returns>
        public virtual bool PublishTaskWeb(TaskPoco task, AgentPoco agent, bool autoCommit = true)
        {
            bool published = false;
            if (agent != null)
            {
                // A null agent publishes nothing and returns false.
                published = PublishTaskWeb(task, new List<AgentPoco>() { agent }, autoCommit);
            }
            return published;
        }

        /// <summary>
        /// Get the name of a task depending of the command and the agent that will populate the task
        /// </summary>
        /// <param name="command">The command that will populate the taskPoco</param>
        /// <param name="agent">The agent assigned to the task</param>
        /// <returns>The name of the task</returns>
        private string GetTaskNameSingleCommand(CommandPoco command, AgentPoco agent)
        {
            // Returns an empty string when no name can be built, so the caller keeps the task's
            // current name.
            string result = string.Empty;
            if (command != null && agent != null)
            {
                ICommand binaryCommand = command.BinaryCommand;
                if (binaryCommand != null)
                {
                    result = binaryCommand.CommandName;
                    // Commands without their own name are named after the localized command type
                    // plus the machine, e.g. "<type> - PC01".
                    if (string.IsNullOrEmpty(result))
                    {
                        string commandName = Localization.Instance[binaryCommand.GetType().Name];
                        result = string.Format("{0} - {1}", commandName, agent.MachineName);
                    }
                    else if (binaryCommand is Miletia.Common.Commands.Plugin.PluginCommand)
                    {
                        result = string.Format("{0} - {1}", binaryCommand.CommandName, agent.MachineName);
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("Can't create the task name for a single command");
                        Logger.GetLogger(this).Error("The commandName is not empty");
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("Can't create the task name for a single command");
                    Logger.GetLogger(this).Error("The binaryCommand is null : true");
                }
            }
            else
            {
                Logger.GetLogger(this).Error("Can't create the task name for a single command");
                Logger.GetLogger(this).Error("The command is null : {0}", command == null);
                Logger.GetLogger(this).Error("The agent is null : {0}", agent == null);
            }
            return result;
        }

        /// <summary>
        /// Used when we want to publish a task from the web UI to a list of agent
        /// </summary>
        /// <param name="task">the task to publish</param>
        /// <param name="agents">the agents's list where the task has to be publish</param>
        /// <returns>if we have succeed or not to publish the task</returns>
        public bool PublishTaskWeb(TaskPoco task, IList<AgentPoco> agents, bool autoCommit = true)
        {
            // Result is true only if there is at least one non-null agent and every command
            // response succeeded.
            bool published = false;
            if (transaction != null && task != null && agents != null)
            {
                // With autoCommit, any open transaction is committed first and a fresh one begun,
                // so earlier pending work is persisted separately from this publication.
                if (this.transaction.IsActive)
                {
                    if (autoCommit)
                        this.transaction.Commit();
                }
                if (autoCommit)
                    this.transaction.Begin();

                //Add FileDeploy command to the task for the monitoring scripts
                AddFileDeployCommandToMonitoringTask(task, agents);

                // Remaining counts every list entry, including null agents that get no assignment.
                task.Remaining = agents.Count;
                DaoTask daoTask = daoFactory.CreateDaoTask(transaction);
                daoTask.Save(task);

                published = agents.Count(x => x != null) > 0;
                foreach (var agent in agents)
                {
                    if (agent != null)
                    {
                        TaskAssignedPoco taskAssigned = new TaskAssignedPoco(agent, task);

                        // A single-command task for a single agent gets a descriptive name;
                        // otherwise an unnamed task gets the generic localized name. Only an empty
                        // string, not null, triggers naming.
                        if (task.Name == string.Empty && task.Commands.Count == 1 && agents.Count == 1)
                        {
                            string name = GetTaskNameSingleCommand(task.Commands[0], agent);
                            if (!string.IsNullOrEmpty(name))
                            {
                                task.Name = name;
                            }
                        }
                        else if (task.Name == string.Empty)
                        {
                            task.Name = Localization.Instance["Tasks_task"];
                        }

                        bool responsesCreated = CreateCommandsResponses(taskAssigned, task);

                        if (!responsesCreated)
                        {
                            Logger.GetLogger(this).Error("Can't create command response for the task : {0}", task.Name);
                            published = false;
                        }
                    }
                }

                // Set task obsolete at the end of stop date criteria
                if (task.DateStop != DateTime.MinValue && task.DateStop != DateTime.MaxValue)
                {
                    DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);

                    // retrieve Manager agent
                    AgentPoco managerAgentPoco = daoAgent.Get(MANAGER_GUID);

                    // Set the SetTaskToObsoleteCommand dynamically
                    // ---------------
                    SetTaskToObsoleteCommand setTasktoObsoleteCommand = new SetTaskToObsoleteCommand()
                    {
                        Model = new SetTaskToObsoleteModel(),
                        WebGuid = Guid.NewGuid()
                    };

                    // Create command poco that wrap the setTasktoObsoleteCommand
                    CommandPoco cmdpoco = new CommandPoco()
                    {
                        BinaryCommand = setTasktoObsoleteCommand,
                        CommandType = setTasktoObsoleteCommand.GetType().ToString(),
                        Guid = setTasktoObsoleteCommand.WebGuid,
                    };

                    // Set the task that will contain this command
                    TaskPoco taskSetObsolete = new TaskPoco();
                    taskSetObsolete.Commands.Add(cmdpoco);
                    // Scheduled one second after the stop date, e.g. a stop at 18:00:00 runs the
                    // obsolete command at 18:00:01.
                    taskSetObsolete.DateScheduled = task.DateStop.AddSeconds(1);
                    // Hidden keeps this internal task out of the user's task lists.
                    taskSetObsolete.Hidden = true;
                    taskSetObsolete.Name = "Set Task To Obsolete - " + managerAgentPoco.MachineName;

                    // Publish task to Manager agent
                    published &= this.PublishTaskWeb(taskSetObsolete, managerAgentPoco, autoCommit);
                }
                
                // The transaction is committed before the trigger runs, so policies see the
                // published task.
                if (autoCommit)
                    this.transaction.Commit();

                // This trigger data will be persisted as soon as the task has been sent !!!
                CreateAndPerformTaskDataTrigger(task, null, transaction, TriggerType.TaskPublishedTrigger, false, this.PublisherType, this.PublisherId);

                foreach (AgentPoco agent in agents)
                {
                    if (agent != null && globalCommon != null)
                    {
                        // Asks each target agent to synchronize so it fetches the new task.
                        globalCommon.SynchronizeAgent(agent.AgentIdentifier);
                    }
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The Task can't be published !");
                Logger.GetLogger(this).Error("The transaction is null : {0}", transaction == null);
                Logger.GetLogger(this).Error("The task is null : {0}", task == null);
                Logger.GetLogger(this).Error("The agents list is null : {0}", agents == null);
            }
            return published;
        }

        #endregion

        #region file deploy on monitoring tasks

        private void AddFileDeployCommandToMonitoringTask(TaskPoco task, IList<AgentPoco> agentsPoco)
        {

            // Collected separately and appended after the loop, because adding to task.Commands
            // while iterating it would throw.
            List<CommandPoco> scriptCommandsToAdd = new List<CommandPoco>();
            foreach (CommandPoco command in task.Commands)
            {
                if(command.BinaryCommand is MonitoringRuleCommand)
                { 
                    MonitoringRuleCommand monitoringRulecommand = (command.BinaryCommand as MonitoringRuleCommand);
                    // Only the first monitor rule of the command is considered.
                    if (monitoringRulecommand.Model.Actions == MonitoringRuleActions.AddRule)
                    {
                        //Ajout des scripts qui sont accociés au deployement de la rêgle
                        foreach (Miletia.Common.Monitoring.Triggers.ConditionTrigger trigger in monitoringRulecommand.Model.MonitorRules[0].ConditionTriggers)
                        {
                            // A trigger with a script gets a deploy command; without one its
                            // script name and guid are cleared so the agent does not look for a
                            // script.
                            if (trigger.ScriptIdTrigger != 0)
                            {
                                UploadScriptFile(trigger, scriptCommandsToAdd);
                            }
                            else
                            {
                                trigger.ScriptNameTrigger = "";
                                trigger.ScriptGuidTrigger = "";
                            }
                        }
                    }
                    else if ((monitoringRulecommand.Model.Actions == MonitoringRuleActions.RemoveRule ||
                            monitoringRulecommand.Model.Actions == MonitoringRuleActions.RemoveRuleCascade) &&
                            !task.Commands.Any(x => x.BinaryCommand is MonitoringRuleCommand && 
                                        x.BinaryCommand.Model is MonitoringRuleModel && 
                                        (x.BinaryCommand.Model as MonitoringRuleModel).Actions == MonitoringRuleActions.AddRule && 
                                        (x.BinaryCommand.Model as MonitoringRuleModel).MonitorRules.Any(m => m.Guid == monitoringRulecommand.Model.MonitorRules[0].Guid)))
                    {
                        //remove rule:remove rule assigned table

                        DaoMonitoringRuleAssigned daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(transaction);

                        foreach (AgentPoco agentPoco in agentsPoco)
                        {
                            // Deletes each target agent's assignment row for the rule, including
                            // rows already marked removed.
                            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = daoMonitoringRuleAssigned.GetAllAndRemoved(agentPoco, monitoringRulecommand.Model.MonitorRules[0].Guid);
                            if (monitoringRuleAssignedPoco != null)
                            {
                                daoMonitoringRuleAssigned.Delete(monitoringRuleAssignedPoco);
                            }
                        }
                    }
                }               
            }

            if (task.Commands != null && scriptCommandsToAdd.Count > 0)
            {
                foreach (CommandPoco script in scriptCommandsToAdd)
                {
                    task.Commands.Add(script);
                }
            }
        }

        private void UploadScriptFile(Miletia.Common.Monitoring.Triggers.ConditionTrigger trigger, List<CommandPoco> task)
        {
            // Assumes the script file exists; a missing record makes the property reads below
            // throw.
            FileBasePoco scriptPoco = daoFactory.CreateDaoFileBase(transaction).GetById(trigger.ScriptIdTrigger);
            // A fresh guid is the target path, so each deployment lands in its own location and
            // OverwriteFile can stay false.
            Guid guid = Guid.NewGuid();

            CommandPoco fileDeployCommand = new CommandPoco();

            FileDeployCommand command = new FileDeployCommand();
            FileDeployModel model = new FileDeployModel
            {
                Name = scriptPoco.Filename,
                RessourceId = trigger.ScriptIdTrigger,
                ResourceGuid = scriptPoco.Guid,
                IsMonitoringScript = true,
                OverwriteFile = false,
                TargetPath = guid.ToString(),
            };
            command.Model = model;
            fileDeployCommand.BinaryCommand = command;
            fileDeployCommand.CommandType = typeof(Miletia.Common.Commands.GeneralConfiguration.FileDeployCommand).ToString();
            fileDeployCommand.Guid = Guid.NewGuid();
            // The command guid and web guid are kept equal so responses can be matched back to the
            // command.
            fileDeployCommand.BinaryCommand.WebGuid = fileDeployCommand.Guid;

            trigger.ScriptNameTrigger = scriptPoco.Filename;
            // The trigger records where the script is deployed, matching the TargetPath above.
            trigger.ScriptGuidTrigger = guid.ToString();

            task.Add(fileDeployCommand);
        }

        #endregion

        /// <summary>
        /// Get directories in which files must be uploaded.
        /// </summary>
        /// <returns>Return the distributed files directory under the web application root</returns>
        protected string GetDistributedFilesDirectory()
        {
            // Requires an HTTP context; outside a web request HttpContext.Current is null.
            return Path.Combine(HttpContext.Current.Server.MapPath("/"), "dfm");
        }

        #region member injection

        /// <summary>
        /// Setters let tests or callers replace the dependencies built in the constructor.
        /// </summary>
        public void SetDaoFactory(DaoFactory daoFactory)
        {
            this.daoFactory = daoFactory;
        }

        public void SetGlobalCommon(GlobalCommon globalCommon)
        {
            this.globalCommon = globalCommon;
        }

        public void SetEventManager(IWrapperEventManager eventManager)
        {
            this.eventManager = eventManager;
        }

        #endregion
        
        /// <summary>
        /// Create a trigger from a task (and optionally taskAssigned) and perform this trigger
        /// </summary>
        /// <param name="task">The task containing the information used by the trigger</param>
        /// <param name="taskAssigned">The taskAssigned to associate to the task</param>
        /// <param name="transaction">The DaoTransaction used when publish the commands created from the policies</param>
        /// <param name="triggerType">The type of the trigger</param>
        /// <param name="isTaskAlreadyFail">If trigger - task failed - or trigger - unpersisted failed - do you want only the related policies, or more?</param>
        /// <param name="publisherType">Do you published the task (the trigger will have this informations as data)</param>
        public static void CreateAndPerformTaskDataTrigger(TaskPoco task, TaskAssignedPoco taskAssigned, DaoTransaction transaction, TriggerType triggerType, bool isTaskAlreadyFail = false, Miletia.Manager.Common.Domain.Tasks.PublisherType publisherType = PublisherType.Web, int publisherId = 0)
        {
            DaoFactory df = new DaoFactory();

            // init to avoid nhibernate session error
            if (task is TaskRecurrentPoco)
            {
                // The recurrence configuration is loaded before cloning so the clone does not hit
                // a lazy-load outside its session.
                NHibernate.NHibernateUtil.Initialize(((TaskRecurrentPoco)task).Configuration);
            }

            // clone task to pass it to trigger
            TaskPoco taskClone = Utils.Clone(task);

            // add taskAssigned to pass it to trigger
            if (taskAssigned != null)
            {
                taskClone.AssignedAgents = new List<TaskAssignedPoco>() { Utils.Clone(taskAssigned) };
            }

            // Create the trigger for the onTaskFailed scenarii 
            if (taskAssigned != null)
            {
                if (triggerType == TriggerType.TaskFailedWithAgentPersistedTrigger ||
                    triggerType == TriggerType.TaskFailedTrigger ||
                    triggerType == TriggerType.TaskFailedWithAgentUnpersistedTrigger
                    )
                {
                    var commandResponseDao = df.CreateDaoCommandResponse(transaction);
                    var listCmdResponses = commandResponseDao.GetAllFromAgentAndTask(taskAssigned);

                    // For failure triggers each cloned command keeps only this agent's response,
                    // or a single null entry if none exists; SingleOrDefault throws if several
                    // match.
                    foreach (CommandPoco command in taskClone.Commands)
                    {
                        command.Responses = new List<CommandResponsePoco>()
                        {
                            (from cmd in listCmdResponses
                             where cmd.Command.Id == command.Id
                             select cmd).SingleOrDefault()
                        };
                    }
                }
            }

            // Dependency injection of TriggerData
            ITriggerData triggerData = null;
            switch (triggerType)
            {
                case TriggerType.TaskUnpersistedTrigger:
                    triggerData = new TaskUnpersistedTriggerData()
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskObsoleteTrigger:
                    triggerData = new TaskObsoleteTriggerData()
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskPublishedTrigger:
                    triggerData = new TaskPublishedTriggerData
                    {
                        Task = taskClone,
                        PublisherId = publisherId,
                        PublisherType = publisherType,
                    };
                    break;

                case TriggerType.TaskSucceededTrigger:
                    triggerData = new TaskSucceededTriggerData()
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskFailedWithAgentPersistedTrigger:
                    triggerData = new TaskInProgressWithFailedData()
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskPausedTrigger:
                    triggerData = new TaskStoppedTriggerData
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskResumedTrigger:
                    triggerData = new TaskResumeTriggerData
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskFailedTrigger:
                    // we do not want to perform other policies. we need only this one  
                    if (isTaskAlreadyFail)
                    {
                        // Clearing the notification group prevents further group policies from
                        // running for a task already known to have failed.
                        taskClone.GroupNotification = null;    
                    }
                    triggerData = new TaskFailedTriggerData()
                    {
                        Task = taskClone,
                    };
                    break;

                case TriggerType.TaskFailedWithAgentUnpersistedTrigger:
                    // we do not want to perform other policies. we need only this one  
                    if (isTaskAlreadyFail)
                    {
                        taskClone.GroupNotification = null;    
                    }
                    triggerData = new TaskUnpersistedFailedTriggerData
                    {
                        Task = taskClone,
                    };
                    break;
            }

            // The commands produced by the matching policies are published right away in a
            // separate transaction.
            var outputCommands = AutomaticPoliciesEngine.PerformTriggerData<ITriggerData>(transaction, triggerData, -1);
            PublishPoliciesCommands(new DaoFactory(), outputCommands);
        }

        /// <summary>
        /// Publish a list of commands to the concerning agent
        /// </summary>
        /// <param name="daoFactory">The daoFactory used</param>
        /// <param name="commands">The list of commands to publish</param>
        /// <returns></returns>
        public static bool PublishPoliciesCommands(DaoFactory daoFactory, IList<CommandPoco> commands)
        {
            // False when there are no commands or any publication throws; other commands are still
            // attempted.
            bool result = false;
            if (commands != null)
            {
                result = true;
                var daoTransaction = daoFactory.CreateDaoTransaction();
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(daoTransaction);
                daoTransaction.Begin();
                // All policy commands run on the central manager agent.
                AgentPoco managerAgentPoco = daoAgent.Get("ffffffff-ffff-ffff-ffff-ffffffffffff");
                Publisher publisher = new Publisher(daoTransaction);
                publisher.PublisherType = PublisherType.Policy;
                publisher.PublisherId = 0;

                foreach (CommandPoco command in commands)
                {
                    TaskPoco task = new TaskPoco();
                    task.Commands.Add(command);
                    // Each policy command gets its own hidden task.
                    task.Hidden = true;
                    // publish the task
                    try
                    {
                        publisher.PublishTaskWeb(
                            task,
                            new List<AgentPoco>() { managerAgentPoco },
                            true);
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger().Debug("Impossible to publish action", e);
                        result = false;
                    }
                }
                // No finally block: an exception outside the loop leaves this session open.
                daoTransaction.Commit();
                daoTransaction.CloseSession();
            }
            return result;
        }

        /// <summary>
        /// Publishes a recipe task; uses its own transaction when none is given and always closes
        /// the one it used, including a caller-supplied one.
        /// </summary>
        public static bool PublishPoliciesTask(TaskPoco taskPoco, IList<Guid> agents, DaoTransaction daoTransaction, int recipeId)
        {
            bool result = false;
            DaoTransaction daoTransactionInternal = null;
            try
            {
                if (daoTransaction == null)
                {
                    var daoFactoryInternal = new DaoFactory();
                    daoTransactionInternal = daoFactoryInternal.CreateDaoTransaction();
                    daoTransactionInternal.Begin();
                }
                else
                {
                    daoTransactionInternal = daoTransaction;
                }
                Publisher publisher = new Publisher(daoTransactionInternal);
                publisher.PublisherType = PublisherType.Recipe;
                publisher.PublisherId = recipeId;

                // Records the recipe as the template's latest publisher before publishing, so it
                // is saved in the same commit.
                if (taskPoco.TemplateSource != null)
                {
                    taskPoco.TemplateSource.LastPublicationDate = DateTime.Now;
                    taskPoco.TemplateSource.LastPublisherType = PublisherType.Recipe;
                    taskPoco.TemplateSource.LastPublisherId = recipeId;
                }

                result = publisher.PublishTaskWeb(
                                taskPoco,
                                agents);

                daoTransactionInternal.Commit();

                if (taskPoco.TemplateSource != null)
                {
                    // Refreshes template views only when the task came from a template.
                    EventManager.Events[AsyncEventType.TasksTemplates].DoUpdate();
                }
            }
            catch (Exception e)
            {
                // Failures are only logged at debug level and the method returns false.
                Logger.GetLogger().Debug("Impossible to publish action", e);
            }
            finally
            {
                if (daoTransactionInternal != null)
                {
                    daoTransactionInternal.CloseSession();
                }
            }
            return result;
        }

    }
}
