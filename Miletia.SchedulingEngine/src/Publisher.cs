/*
 * Turns publication requests into tasks that are saved, assigned to agents and scheduled for later
 * work. The request-based PublishTask prepares the task, optionally adding Wake-on-LAN and
 * end-persistence commands. It then either publishes a one-shot task to its agents, or saves a
 * ScheduledTaskPoco with a CRON or interval configuration that reaches the scheduler once the
 * transaction commits. The agent-based PublishTask saves the task and creates a command response
 * per agent and command. It links library files, schedules obsolete and publication jobs, and
 * queues agent syncs. Finally it passes a TaskPublished trigger to the automatic policies engine,
 * whose resulting commands are republished as hidden tasks on the manager agent. Every DAO shares
 * the constructor's transaction, and wake-ups, scheduling, syncs and list refreshes wait for its
 * TransactionCommitted event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using Quartz.Util;
using Miletia.Async;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.ThreadUtils;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.ManagerMqtt;
using Miletia.SchedulingEngine.Configuration;
using Miletia.SchedulingEngine.Jobs;
using Miletia.SchedulingEngine.Models;

namespace Miletia.SchedulingEngine
{
    /// <summary>
    /// Represents the task publisher.
    /// </summary>
    public class Publisher : DaoContext
    {
        /// <summary>
        /// Each DAO is created in the constructor against the same Transaction, so every save,
        /// update and delete made during a publication belongs to one unit of work.
        /// </summary>
        private readonly DaoTask _daoTask;
        private readonly DaoAgent _daoAgent;
        private readonly DaoGroupManual _daoGroupManual;
        private readonly DaoTemplate _daoTemplate;
        private readonly DaoFileBase _daoFileBase;
        private readonly DaoFileAgent _daoFileAgent;
        private readonly DaoCommandResponse _daoCommandResponse;
        private readonly DaoMonitoringRuleAssigned _daoMonitoringRuleAssigned;
        /// <summary>
        /// Shared scheduler instance: obsolete and publication TaskJobs are handed to it at once,
        /// while CRON and interval configurations are handed to it only after commit.
        /// </summary>
        private readonly Scheduler _scheduler;
        private readonly ILogger _logger;
        private readonly AsyncRequestEngine _asyncEngine;

        /// <summary>
        /// Static because DoProcessSyncs runs on its own thread without a Publisher instance; it is
        /// raised once per agent returned by GetForSyncAndroid.
        /// </summary>
        public static event AndroidDeviceTaskPublishedHandler AndroidDeviceTaskPublished;

        /// <summary>
        /// Stamped onto every published task, onto its template and into TaskPublished trigger
        /// data.
        /// </summary>
        public int PublisherId { get; set; }
        /// <summary>
        /// Also decides in OnTransactionCommitted whether the current task list is refreshed.
        /// </summary>
        public PublisherType PublisherType { get; set; }

        /// <summary>
        /// Constructs a new instance of <see cref="Publisher"/>.
        /// </summary>
        /// <param name="daoContext">The DAO context.</param>
        public Publisher(IDaoContext daoContext) : this(daoContext.DaoFactory, daoContext.Transaction)
        { }

        /// <summary>
        /// Identifies the manager agent: GetManagerAgent loads the agent with this identifier, and
        /// PerformTaskPublication skips agent sync when the first target carries it.
        /// </summary>
        private readonly Guid _managerGuid = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");

        /// <summary>
        /// Constructs a new instance of <see cref="Publisher"/>.
        /// </summary>
        /// <param name="daoFactory">The DAO factory.</param>
        /// <param name="daoTransaction">The DAO transaction.</param>
        public Publisher(DaoFactory daoFactory = null, DaoTransaction daoTransaction = null) : base(daoFactory, daoTransaction)
        {
            // Binding every DAO to the base context's Transaction makes their writes commit or
            // roll back together.
            _daoTask = DaoFactory.CreateDaoTask(Transaction);
            _daoAgent = DaoFactory.CreateDaoAgent(Transaction);
            _daoTemplate = DaoFactory.CreateDaoTemplate(Transaction);
            _daoFileBase = DaoFactory.CreateDaoFileBase(Transaction);
            _daoFileAgent = DaoFactory.CreateDaoFileAgent(Transaction);
            _daoCommandResponse = DaoFactory.CreateDaoCommandResponse(Transaction);
            _daoMonitoringRuleAssigned = DaoFactory.CreateDaoMonitoringRuleAssigned(Transaction);
            _daoGroupManual = DaoFactory.CreateDaoGroupManual(Transaction);

            _asyncEngine = AsyncRequestEngine.Instance;
            _scheduler = Scheduler.GetInstance();
            _logger = Logger.GetLogger(this, _scheduler.LoggerName);
            // Each Publisher built on a transaction adds its own handler here, so a transaction
            // shared by several publishers requests one refresh per publisher.
            Transaction.TransactionCommitted += OnTransactionCommitted;
        }

        /// <summary>
        /// Runs once the shared transaction has committed. Every publisher type except
        /// RecipeScheduling asks the async engine to refresh the current task list.
        /// </summary>
        private void OnTransactionCommitted()
        {
            // On refrsh la liste des tâches uniquement pour les tâches venant de la console
            if (PublisherType != PublisherType.RecipeScheduling)
            {
                _asyncEngine.RefreshTasksList(Async.EventArgs.TaskType.Current);
            }
        }

        /// <summary>
        /// Publishes a task.
        /// </summary>
        /// <param name="taskInfo">The task info to publish.</param>
        public void PublishTask(PublishedTaskInfo taskInfo)
        {
            // Builds and publishes a task from a publication request. Unlike the agent-based
            // overload, the CRON and interval paths save a template-like scheduled task and leave
            // per-occurrence publication to the scheduler.
            if (taskInfo == null)
            {
                throw new ArgumentNullException(nameof(taskInfo));
            }

            var task = taskInfo.Task;
            // A task created by a task template is a template
            // -> creates a copy of the template
            if (task is TemplatePoco)
            {
                // The template is wrapped in a new TaskPoco, so the name, dates, notification and
                // publisher fields set below are set on that new object.
                task = new TaskPoco(task as TemplatePoco);
            }

            // A blank or whitespace TaskName keeps the task's current name; the agent-based
            // overload may still replace an empty or default name.
            if (!string.IsNullOrWhiteSpace(taskInfo.TaskName))
            {
                task.Name = taskInfo.TaskName;
            }

            string taskIdname;
            string cronExpressionClear;
            // A start date is required for every task type. It becomes DateScheduled and is the
            // base from which the CRON and interval paths compute their first occurrence.
            if (taskInfo.TaskStartDate != null)
            {
                task.DateScheduled = taskInfo.TaskStartDate.GetValueOrDefault();
            }
            else
            {
                throw new CustomException("Unable to publish a task without start date.");
            }

            task.DateStop = taskInfo.TaskStopDate;

            //ajout du WakeOnLan
            // si il y a déja une Command Wol dans la commandConfig, alors OptionWol n'est pas sensé existé => null
            CommandPoco wakeOnLanCommand = null;
            // The Wake-on-LAN command is inserted at index 0 so it precedes every other command.
            // Its address list starts null and is filled by UpdateMacAddressesForWakeOnLan from
            // the target agents.
            if (taskInfo.TaskOptionWakeUp)
            {
                wakeOnLanCommand = this.CreateWakeOnLanCommand();
                task.Commands.Insert(0, wakeOnLanCommand);
            }

            // ajout de la command End persist
            CommandPoco endPersistenceCommand = null;
            // Because it is appended after the existing commands, the persistence scan in
            // AssignTaskToAgents sees it after any StartPersistantModeCommand, leaving each
            // target's IsInPersistanceFuture false.
            if (taskInfo.AddPersistantModeEndCommand)
            {
                endPersistenceCommand = this.CreateEndPersistanceTaskCommand();
                task.Commands.Add(endPersistenceCommand);
            }

            // Without the notify option the task keeps whatever GroupNotification it already had.
            if (taskInfo.TaskOptionNotify)
            {
                task.GroupNotification = taskInfo.TaskNotifyEmailGroups;
            }

            task.PublisherId = PublisherId;
            task.PublisherType = PublisherType;

            switch (taskInfo.TaskType)
            {
                // The one-shot path publishes immediately to taskInfo.Agents through the
                // agent-based overload, which does the saving, assignment and scheduling.
                case PublishedTaskType.OneShot:
                    {
                        // A one shot task is just a simple task with agent.
                        taskIdname = string.Format("task '{0}'", taskInfo.TaskName);
                        task.DateStop = taskInfo.TaskStopDate;
                        PublishTask(task, taskInfo.Agents);
                        break;
                    }
                case PublishedTaskType.Scheduled:
                    {
                        // A CRON publication needs a valid expression plus a positive expiration
                        // with a unit, otherwise InvalidOperationException is thrown.
                        // cronExpressionClear receives the form of the expression used from here
                        // on.
                        if (CronConfiguration.IsValidExpression(taskInfo.CronExpression, out cronExpressionClear) &&
                            taskInfo.TaskExpiration > 0 &&
                            taskInfo.TaskExpirationUnit != TimeUnit.None)
                        {
                            // In this branch the task is not assigned to taskInfo.Agents; it is
                            // saved with its configuration for the scheduler instead.
                            task = new ScheduledTaskPoco(task);
                            var timezone = TimeZoneInfoUtils.FindTimezone(taskInfo.PublisherTimezone);
                            DateTime? nextDate;
                            // The first occurrence is computed from DateScheduled in the
                            // publisher's time zone and bounded by TaskStopDate. A missing value
                            // is reported as an unusable expression; a value with a false result
                            // is reported as falling after the end date.
                            if (!CronConfiguration.TryGetNextOccurrence(
                                cronExpressionClear,
                                taskInfo.TaskStopDate,
                                task.DateScheduled,
                                timezone,
                                out nextDate) || !nextDate.HasValue)
                            {
                                if (!nextDate.HasValue)
                                {
                                    throw new CustomException("Unable to get the next occurrence of the cron expression.");
                                }
                                throw new CustomException("The next occurrence of the cron expression is going to be after the end date of the task.");
                            }
                            // DateScheduled moves to that first occurrence, and
                            // ScheduleUtils.GetStopDate derives DateStop from the expiration
                            // amount and unit, starting from the new DateScheduled.
                            task.DateScheduled = nextDate.Value;

                            task.DateStop = ScheduleUtils.GetStopDate(taskInfo.TaskExpiration, taskInfo.TaskExpirationUnit, task.DateScheduled);
                            // The first save gives the task the Id that the configuration's
                            // EntityId needs; the second save below stores the task again once the
                            // configuration is attached.
                            _daoTask.SaveOrUpdate(task);

                            var groupsGranted = new List<GroupManual>();
                            // GetGroupsGranted fills the list passed to it from taskInfo.GroupIds.
                            _daoGroupManual.GetGroupsGranted(taskInfo.GroupIds, groupsGranted);

                            // Creates the configuration, which will be in charge to spawn the task at every date accoring to the configuration and policy
                            var configuration = new SchedulingCronConfiguration
                            {
                                Identifier = taskInfo.Configuration,
                                EntityType = EntityType.Task,
                                CronExpression = cronExpressionClear,
                                Timezone = taskInfo.PublisherTimezone,
                                EntityId = task.Id,
                                StartDate = taskInfo.TaskStartDate.GetValueOrDefault(),
                                EndDate = taskInfo.TaskStopDate,
                                Timeout = taskInfo.TaskExpiration,
                                TimeoutUnit = taskInfo.TaskExpirationUnit,
                                GroupsGranted = groupsGranted,
                                Template = task.TemplateSource
                            };
                            ((ScheduledTaskPoco)task).Configuration = configuration;
                            _daoTask.SaveOrUpdate(task);

                            taskIdname = string.Format("CRON task '{0}'", task.Name);

                            // Scheduling waits for TransactionCommitted, so a publication whose
                            // transaction does not commit leaves nothing in the scheduler.
                            Transaction.TransactionCommitted += () => _scheduler.Schedule(configuration);
                        }
                        // Unable to publish task with cron date not valid.
                        else
                        {
                            throw new InvalidOperationException("Unable to publish an invalid CRON task.");
                        }

                        break;
                    }
                case PublishedTaskType.Recurring:
                    {
                        // An interval publication needs a positive interval with a unit, otherwise
                        // InvalidOperationException is thrown.
                        if (taskInfo.TaskStartDate != null && taskInfo.TaskInterval > 0 && taskInfo.TaskIntervalUnit != TimeUnit.None)
                        {
                            task = new ScheduledTaskPoco(task);
                            var timezone = TimeZoneInfoUtils.FindTimezone(taskInfo.PublisherTimezone);
                            // With no usable expiration, the interval doubles as the expiration.
                            // For example, interval 30 in minutes with expiration 0 sets
                            // TaskExpiration to 30 and its unit to minutes. This changes the
                            // caller's taskInfo object too.
                            if (taskInfo.TaskExpirationUnit == TimeUnit.None || taskInfo.TaskExpiration <= 0)
                            {
                                taskInfo.TaskExpiration = taskInfo.TaskInterval;
                                taskInfo.TaskExpirationUnit = taskInfo.TaskIntervalUnit;
                            }
                            DateTime? nextDate;
                            // we sure !taskInfo.TaskStartDate  is a date at this moment
                            if (!IntervalConfiguration.TryGetNextOccurrence(
                                                                                taskInfo.TaskInterval,
                                                                                taskInfo.TaskIntervalUnit,
                                                                                taskInfo.TaskStopDate,
                                                                                task.DateScheduled,
                                                                                timezone,
                                                                                out nextDate))
                            {
                                // A false result with no value means no occurrence could be
                                // computed; a false result with a value means the occurrence falls
                                // after TaskStopDate.
                                if (!nextDate.HasValue)
                                {
                                    throw new CustomException("Unable to get the next occurrence of the interval.");
                                }
                                throw new CustomException("The next occurrence of the interval is going to be after the end date of the task.");
                            }
                            task.DateScheduled = nextDate.Value;

                            task.DateStop = ScheduleUtils.GetStopDate(taskInfo.TaskExpiration, taskInfo.TaskExpirationUnit, task.DateScheduled);
                            // As in the CRON branch, this save assigns the Id used as EntityId;
                            // the save after attaching the configuration stores the link.
                            _daoTask.SaveOrUpdate(task);

                            var groupsGranted = new List<GroupManual>();
                            _daoGroupManual.GetGroupsGranted(taskInfo.GroupIds, groupsGranted);

                            // Creates the configuration, which will be in charge to spawn the task at every date accoring to the configuration and policy
                            var configuration = new SchedulingIntervalConfiguration()
                            {
                                Identifier = taskInfo.Configuration,
                                EntityType = EntityType.Task,
                                EntityId = task.Id,
                                Timeout = taskInfo.TaskExpiration,
                                TimeoutUnit = taskInfo.TaskExpirationUnit,
                                // Interval data
                                IntervalUnit = taskInfo.TaskIntervalUnit,
                                Interval = taskInfo.TaskInterval,
                                // Task data
                                Timezone = taskInfo.PublisherTimezone,
                                StartDate = taskInfo.TaskStartDate.GetValueOrDefault(),
                                EndDate = taskInfo.TaskStopDate,
                                GroupsGranted = groupsGranted,
                                Template = task.TemplateSource
                            };
                            ((ScheduledTaskPoco)task).Configuration = configuration;
                            _daoTask.SaveOrUpdate(task);

                            // Like the CRON path, the recurring task is not assigned to agents
                            // here; each occurrence is produced by the scheduler from the
                            // configuration.
                            taskIdname = string.Format("recurrent task '{0}'", task.Name);

                            // Schedule the task configuration at transaction commits.
                            Transaction.TransactionCommitted += () => _scheduler.Schedule(configuration);
                        }
                        // Unable to publish task with interval not valid.
                        else
                        {
                            throw new InvalidOperationException("Unable to publish an invalid recurrent task.");
                        }

                        break;
                    }
                default:
                    {
                        throw new NotSupportedException(string.Format("Unable to publish {0} task.", taskInfo.TaskType));
                    }
            }

            // These log entries are written before the caller commits, so they appear even for a
            // publication whose transaction is later rolled back.
            Logger.GetLogger(this).Info(string.Format("Publish {0} scheduled at {1} with commands : ", taskIdname, task.DateScheduled));
            foreach (var command in task.Commands)
            {
                Logger.GetLogger(this).Info("{0} with WebGuid : {1}", command.BinaryCommand.GetType().Name, command.Guid, command.BinaryCommand.WebGuid);
            }
        }

        /// <summary>
        /// Publishes task to given targets.
        /// </summary>
        /// <param name="task">The task to publish.</param>
        /// <param name="target">The target.</param>
        public void PublishTask(TaskPoco task, AgentPoco target)
        {
            // A null target ends up as an empty filtered list and is rejected with "Unable to
            // publish a task without targets."
            PublishTask(task, new List<AgentPoco>() { target }); 
        }

        /// <summary>
        /// Publishes task to given targets.
        /// </summary>
        /// <param name="task">The task to publish.</param>
        /// <param name="targets">The target list.</param>
        public void PublishTask(TaskPoco task, IList<AgentPoco> targets)
        {
            // Saves the task, assigns it to every non-null target and schedules what happens
            // later. The order of steps matters: commands are completed before the save, and the
            // policies trigger runs last on the fully assigned task.
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (targets == null)
            {
                throw new ArgumentNullException(nameof(targets));
            }

            // A task that already has an Id and assigned agents is refused. A saved task without
            // assignments can still be published.
            if (task.Id != 0 && task.AssignedAgents.Count > 0)
            {
                throw new ArgumentException(@"Unable to publish a task already published !", nameof(task));
            }

            // Null targets are dropped, and the remaining count becomes the task's Remaining
            // counter.
            var targetOnly = targets.Where(x => x != null).ToList();
            if (targetOnly.Count == 0)
            {
                throw new CustomException("Unable to publish a task without targets.");
            }

            // DateTime.MinValue counts as unset and is replaced by the current UTC time. A date
            // still in the future marks the task Future, which later drives Future responses and a
            // deferred publication job.
            if (task.DateScheduled == DateTime.MinValue)
            {
                task.DateScheduled = Utils.GetPreciseDate(DateTime.UtcNow);
            }
            if (task.DateScheduled > DateTime.UtcNow)
            {
                task.State = TaskPoco.TaskResponseState.Future;
            }

            // Script deploy commands for monitoring rules are appended before naming, saving and
            // assignment, so they get responses and count in the single-command naming test. A
            // lone monitoring rule with one script trigger becomes two commands and keeps its
            // default name.
            AppendFileDeployInTaskWithMonitoringRules(task, targetOnly);

            task.Remaining = targetOnly.Count;
            task.PublisherId = PublisherId;
            task.PublisherType = PublisherType;

            // Set the default name for single task and for task who have the default name
            if ((string.IsNullOrWhiteSpace(task.Name) || task.Name == "Task" || task.Name == "Tâche")
                && task.Commands != null && task.Commands.Count == 1)
            {
                var commandName = task.Commands[0].BinaryCommand.CommandName;
                if (!string.IsNullOrWhiteSpace(commandName))
                {
                    task.Name = commandName;
                }
                else
                {
                    var commandType = task.Commands[0].BinaryCommand.GetType();
                    task.LocalizedName = commandType.Name;
                }
            }

            // The MAC addresses are filled in before the save, so the stored Wake-on-LAN model
            // already carries them.
            UpdateMacAddressesForWakeOnLan(task, targetOnly);
            _daoTask.SaveOrUpdate(task);

            // The template records the date, type and id of its latest publication and is saved in
            // the same transaction.
            if (task.TemplateSource != null)
            {
                task.TemplateSource.LastPublicationDate = task.DateScheduled;
                task.TemplateSource.LastPublisherType = PublisherType;
                task.TemplateSource.LastPublisherId = PublisherId;

                _daoTemplate.SaveOrUpdate(task.TemplateSource);
            }

            // Assignment creates the responses, upload file rows, persistence flags and library
            // links. Expiration and publication jobs follow, then the policies trigger sees the
            // task with all of its assignments.
            AssignTaskToAgents(task, targetOnly);
            PrepareTaskExpiration(task);
            PerformTaskPublication(task, targetOnly);
            CreateAndPerformTaskDataTrigger(task, TriggerType.TaskPublished);
            _logger.Info(string.Format("Task {0} published on {1} agents !", task.Name, targetOnly.Count));
        }

        /// <summary>
        /// Gives every Wake-on-LAN command the WOL MAC addresses of the target agents and queues
        /// the wake-up for after commit. With no such command, or no addresses, nothing changes.
        /// </summary>
        private void UpdateMacAddressesForWakeOnLan(TaskPoco task, IList<AgentPoco> agents)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (agents == null)
            {
                throw new ArgumentNullException(nameof(agents));
            }

            if (task.Commands == null)
            {
                return;
            }

            var wakeOnLanCommands = task.Commands.Where(x => x.BinaryCommand is WakeOnLanCommand).ToList();
            if (wakeOnLanCommands.Count == 0)
            {
                return;
            }

            // Only a List<string> result is used; a null result, an empty one, or one of another
            // collection type makes the method return without setting addresses.
            var macAddresses = _daoAgent.GetWolMacAddresses(agents) as List<string>;
            if (macAddresses == null || macAddresses.Count == 0)
            {
                return;
            }

            foreach (var wakeOnLanCommand in wakeOnLanCommands)
            {
                // Every Wake-on-LAN command receives the same list instance.
                var m = wakeOnLanCommand.BinaryCommand.Model as WakeOnLanModel;
                if (m != null)
                {
                    // Set the mac addresses to wake up
                    m.MacsToWakeUp = macAddresses;
                }
            }

            // Try to wake up agents when transaction commits
            Transaction.TransactionCommitted += () => SendWakeOnLan(macAddresses);
        }

        /// <summary>
        /// Sends one wake-up per address in list order; an address listed twice is woken twice.
        /// </summary>
        private void SendWakeOnLan(IList<string> macAddresses)
        {
            if (macAddresses == null || macAddresses.Count == 0)
            {
                return;
            }
            foreach (var macAddress in macAddresses)
            {
                WakeOnLanManager.WakeUp(macAddress);
            }
        }

        /// <summary>
        /// Assigns task to agents.
        /// </summary>
        /// <param name="task">The task to assign.</param>
        /// <param name="agents">The list of agent to assign to the task. </param>
        private void AssignTaskToAgents(TaskPoco task, IList<AgentPoco> agents)
        {
            // For each agent, creates a TaskAssignedPoco and one response per non-null command,
            // and works out the agent's persistence state from the commands in order. Transfer
            // commands are collected once across all agents and linked to their library files
            // after the loop.
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (agents == null)
            {
                throw new ArgumentNullException(nameof(agents));
            }

            if (agents.Count == 0)
            {
                throw new CustomException("Unable to publish a task without agents.");
            }

            // Null entries in task.Commands are ignored; a task whose commands are all null is
            // refused.
            var commandsOnly = task.Commands.Where(x => x != null).ToList();
            if (commandsOnly.Count == 0)
            {
                throw new CustomException("Unable to publish a task without commands.");
            }

            var commandsWithTransfert = new List<CommandPoco>();
            foreach (var agent in agents)
            {
                var ta = new TaskAssignedPoco(agent, task);
                bool persistanceMode = false;

                foreach (var command in commandsOnly)
                {
                    CreateCommandResponse(ta, command);
                    var binaryCommand = command.BinaryCommand;
                    // Upload commands already got their file entry in CreateCommandResponse and
                    // take no part in the persistence or transfer checks.
                    if (binaryCommand is ICommandUpload<IModelUpload>)
                    {
                        continue;
                    }

                    // The last start or end marker in command order wins: [start, X, end] leaves
                    // persistence off, [start, X] leaves it on, and a task with neither marker
                    // leaves it off.
                    if (binaryCommand is StartPersistantModeCommand)
                    {
                        persistanceMode = true;
                        continue;
                    }
                    if (binaryCommand is EndPersistantModeCommand)
                    {
                        persistanceMode = false;
                        continue;
                    }

                    // is transfer commande ?
                    if ((binaryCommand.Model is IModelTransfer) || binaryCommand is ConfigurationFtpUpdateCommand)
                    {
                        // AddLibraryFilesInTasks
                        if (!commandsWithTransfert.Contains(command))
                        {
                            commandsWithTransfert.Add(command);
                        }
                    }
                }

                // The agent row is only updated when its future persistence flag actually changes.
                if (agent.IsInPersistanceFuture != persistanceMode)
                {
                    agent.IsInPersistanceFuture = persistanceMode;
                    _daoAgent.Update(agent);
                }
            }

            // File library links are made once per command, not once per agent.
            foreach (var command in commandsWithTransfert)
            {
                var model = command.BinaryCommand.Model ;
                var modelTransfert = model as IModelTransfer;
                if (modelTransfert != null)
                {
                    UpdateFromTransferCommand(command, modelTransfert);
                }
                else
                {
                    var ConfigurationFtpUpdateModel = model as FtpUpdateModel;
                    if (ConfigurationFtpUpdateModel != null)
                    {
                        UpdateFromFtpUpdateCommand(command, ConfigurationFtpUpdateModel);
                    }
                }
            }
        }

        /// <summary>
        /// Creates and saves one response linking an assignment to a command, and also adds it to
        /// the command's Responses. Upload commands also get a FileAgentPoco describing the file
        /// the agent will send.
        /// </summary>
        private void CreateCommandResponse(TaskAssignedPoco taskAssigned, CommandPoco command)
        {
            var res = new CommandResponsePoco { TaskAssigned = taskAssigned, Command = command };
            command.Responses.Add(res);

            // The response is Future while the task's DateScheduled is still ahead of UTC now, and
            // Pending otherwise, including when the assignment has no task.
            if (taskAssigned.Task != null && taskAssigned.Task.DateScheduled > DateTime.UtcNow)
            {
                res.ResponseState = ResponseState.Future;
            }
            else
            {
                res.ResponseState = ResponseState.Pending;
            }

            _daoCommandResponse.Save(res);
            var uploadCommand = command.BinaryCommand as ICommandUpload<IModelUpload>;

            if (uploadCommand == null)
            {
                return;
            }

            // The response has already been saved when this throws, so it stays in the pending
            // transaction.
            if (uploadCommand.Model == null)
            {
                throw new CustomException("Unable to create a file entry for agent when command has no model");
            }

            // Each upload gets a new Guid per agent, with path and size taken from the command's
            // model.
            var file = new FileAgentPoco
            {
                Response = res,
                DateCreated = DateTime.Now,
                Filename = uploadCommand.Model.Path,
                Size = uploadCommand.Model.Size,
                Guid = Guid.NewGuid()
            };
            file.Commands.Add(command);

            _daoFileAgent.Save(file);
        }

        /// <summary>
        /// Schedules the job that sets the task obsolete at DateStop. MinValue and MaxValue mean no
        /// expiry, and a stop date already reached passes null instead of a date. This job is
        /// scheduled at once, not after commit.
        /// </summary>
        private void PrepareTaskExpiration(TaskPoco task)
        {
            if (task.DateStop != DateTime.MinValue && task.DateStop != DateTime.MaxValue)
            {
                var obsoleteScheduler = new TaskJob(task, TaskHelper.SetTaskToObsolete, _logger);
                _scheduler.Schedule(obsoleteScheduler, (task.DateStop <= DateTime.UtcNow) ? null : (DateTime?)task.DateStop);
            }
        }

        /// <summary>
        /// A future task that is not hidden gets a job that sets it to published at DateScheduled.
        /// Every other task goes to sync unless the first target is the manager agent. Policy tasks
        /// are hidden and target the manager, so they neither schedule a job nor sync.
        /// </summary>
        private void PerformTaskPublication(TaskPoco task, IList<AgentPoco> agents)
        {
            if (task.DateScheduled > DateTime.UtcNow && !task.Hidden)
            {
                // Create the task schedupler for the published date (according to Quartz time is always UTC)
                var publicationScheduler = new TaskJob(task, TaskHelper.SetTaskToPublished, _logger);
                _scheduler.Schedule(publicationScheduler, (task.DateScheduled <= DateTime.UtcNow) ? null : (DateTime?)task.DateScheduled);
            }
            // Skip sync if the agent is a console
            else if (agents.Count > 0 && agents[0].AgentIdentifier != _managerGuid)
            {
                // Only the identifiers are captured, because the sync thread loads the agents
                // itself in a new session after this transaction has finished.
                var agentIdentifiers = agents.Select(x => x.AgentIdentifier).ToList();
                // MQTT only
                TransactionCommitted += () => ThreadManager.CreateThread<IList<Guid>>(DoProcessSyncs, "Miletia.ProcessSyncs").Start(agentIdentifiers);
            }
        }

        /// <summary>
        /// Runs on its own thread with its own read-only transaction. It sends MQTT syncs to the
        /// agents returned by GetForSync, then raises AndroidDeviceTaskPublished for each agent
        /// returned by GetForSyncAndroid.
        /// </summary>
        public static void DoProcessSyncs(IList<Guid> agentIdentifiers)
        {
            var logger = Logger.GetLogger(typeof(Publisher));
            var daoFactory = new DaoFactory();
            var daoTransaction = daoFactory.CreateDaoTransaction();
            daoTransaction.Begin(false);
            daoTransaction.IsReadOnly = true;
            var count = 0;
            try
            {
                var daoAgent = daoFactory.CreateDaoAgent(daoTransaction);

                var agents = daoAgent.GetForSync(agentIdentifiers);
                count = agents.Count;
                // An empty sync list skips MQTT but still goes on to the Android lookup.
                if (count > 0)
                {
                    ProcessSyncs(agents, logger);
                }
                var agentAndroids = daoAgent.GetForSyncAndroid(agentIdentifiers);
                if (agentAndroids.Count <= 0)
                {
                    return;
                }
                foreach (var agentAndroid in agentAndroids)
                {
                    AndroidDeviceTaskPublished?.Invoke(agentAndroid);
                }
            }
            catch (Exception e)
            {
                // count holds the number of agents loaded by GetForSync, or 0 when the failure
                // came before that load.
                logger.Error(string.Format("An error occurs while sending sync to {0} agents", count), e);
            }
            finally
            {
                // The session is closed on every path, including the early return when there are
                // no Android agents.
                daoTransaction.CloseSession();
            }
        }

        /// <summary>
        /// Create the trigger data for the given task
        /// </summary>
        private void CreateAndPerformTaskDataTrigger(TaskPoco task, TriggerType triggerType)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            //on utilise un clone afin que les modifications sur les commands par la politique n'updates pas celle de la tache lors du commit
            var taskClone = Utils.Clone<TaskPoco>(task);
            var triggerData = CreateTriggerData(triggerType, taskClone);
            var commands = AutomaticPoliciesEngine.PerformTriggerData(Transaction, triggerData, -1);
            if (commands != null && commands.Length > 0)
            {
                PublishPoliciesCommands(Transaction, commands);
            }
        }

        /// <summary>
        /// Publish an array of commands
        /// </summary>
        /// <param name="daoTransaction"></param>
        /// <param name="commands"></param>
        public static void PublishPoliciesCommands(DaoTransaction daoTransaction, params CommandPoco[] commands)
        {
            // Publishes each command as its own hidden task for the manager agent, through a
            // Policy publisher with id 0 on the given transaction. Each of those publications
            // passes another TaskPublished trigger to the policies engine.
            if (commands == null)
            {
                throw new ArgumentNullException(nameof(commands));
            }

            using (var publisher = new Publisher(null, daoTransaction) {PublisherType = PublisherType.Policy, PublisherId = 0})
            {
                try
                {
                    // If no manager agent is found, each single-target publish below fails on the
                    // empty target list, and each failure is logged separately.
                    var manager = publisher.GetManagerAgent();
                    // do it for each command because PublishTask handles only one command
                    foreach (var c in commands)
                    {
                        // A failing command is logged and the loop goes on with the rest, so a
                        // single bad command does not stop the others.
                        try
                        {
                            var t = new TaskPoco() { Hidden = true };
                            t.Commands.Add(c);
                            publisher.PublishTask(t, manager);
                        }
                        catch (Exception e)
                        {
                            Logger.GetLogger((string)null).Error(e);
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Failures outside the loop, such as loading the manager agent, are passed to
                    // the context's ExceptionHandled.
                    publisher.ExceptionHandled(ex);
                }
            }
        }

        private AgentPoco GetManagerAgent()
        {
            return _daoAgent.Get(_managerGuid);
        }

        /// <summary>
        /// Maps a trigger type to its trigger data object around the given task. Types without a
        /// case return null. For the failure types, isTaskAlreadyFail clears GroupNotification on
        /// the passed task, which for the caller in this class is already a clone.
        /// </summary>
        private ITriggerData CreateTriggerData(TriggerType triggerType, TaskPoco task, bool isTaskAlreadyFail = false)
        {
            ITriggerData triggerData = null;

            switch (triggerType)
            {
                case TriggerType.TaskUnpersisted:
                    triggerData = new TaskUnpersistedTriggerData() { Task = task };
                    break;
                case TriggerType.TaskObsolete:
                    triggerData = new TaskObsoleteTriggerData() { Task = task };
                    break;
                case TriggerType.TaskPublished:
                    triggerData = new TaskPublishedTriggerData() { Task = task, PublisherId = PublisherId, PublisherType = PublisherType };
                    break;
                case TriggerType.TaskSucceeded:
                    triggerData = new TaskSucceededTriggerData() { Task = task };
                    break;
                case TriggerType.TaskInProgressWithFailed:
                    triggerData = new TaskInProgressWithFailedData() { Task = task };
                    break;
                case TriggerType.TaskStopped:
                    triggerData = new TaskStoppedTriggerData() { Task = task };
                    break;
                case TriggerType.TaskResume:
                    triggerData = new TaskResumeTriggerData() { Task = task };
                    break;
                case TriggerType.TaskFailed:
                    if(isTaskAlreadyFail)
                    {
                        task.GroupNotification = null;
                    }
                    triggerData = new TaskFailedTriggerData() { Task = task };
                    break;
                case TriggerType.TaskUnpersistedFailed:
                    if (isTaskAlreadyFail)
                    {
                        task.GroupNotification = null;
                    }
                    triggerData = new TaskUnpersistedFailedTriggerData() { Task = task };
                    break;
            }

            return triggerData;
        }

        /// <summary>
        /// Sends MQTT syncs in batches, pausing between batches. When MQTT is unavailable it
        /// returns silently.
        /// </summary>
        private static void ProcessSyncs(ICollection<AgentPoco> agents, ILogger logger)
        {
            if (agents == null)
            {
                throw new ArgumentNullException(nameof(agents));
            }

            if (!agents.Any())
            {
                return;
            }

            MqttEngine mqttEngine;
            try
            {
                mqttEngine = MqttEngine.GetInstance();
            }
            catch (MqttNotAvailableException )
            {
                return;
            }

            if (logger == null)
            {
                logger = Logger.GetLogger(typeof(Publisher));
            }

            logger.Info(string.Format("Sending sync to {0} agents", agents.Count));

            int syncBatchSize;
            // A missing or non-numeric setting parses to 0 and is raised to the floor below.
            int.TryParse(ConfigurationManager.AppSettings["SyncBatchSize"], out syncBatchSize);

            int syncBatchWaitTime;
            int.TryParse(ConfigurationManager.AppSettings["SyncBatchWaitTime"], out syncBatchWaitTime);
            // Values at or below the floors become 20 agents and 30 seconds. SyncBatchSize 50 is
            // kept, while 10 becomes 20.
            if (syncBatchSize <= 20)
            {
                syncBatchSize = 20;
            }

            if (syncBatchWaitTime <= 30)
            {
                syncBatchWaitTime = 30;
            }

            // Only successful publishes count toward a batch. With 45 successful non-Android
            // agents and size 20, the thread sleeps after the 20th and the 40th agent, giving two
            // 30-second pauses.
            var countSync = syncBatchSize;
            var defaultSync = syncBatchSize;

            // No need to send sync to android AgentManual
            foreach (var agent in agents.Where(x => x.OSFamily != OSFamily.Android))
            {
                try
                {
                    // Agents whose DeviceAgentVersion cannot be parsed are skipped without being
                    // counted.
                    if (!Version.TryParse(agent.DeviceAgentVersion, out var agentVersion))
                    {
                        continue;
                    }

                    if (!mqttEngine.PublishAgentSync(agentVersion, agent.AgentIdentifier, agent.GeneratedHash))
                    {
                        continue;
                    }

                    countSync--;
                    if (countSync > 0)
                    {
                        continue;
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(syncBatchWaitTime));
                    countSync = defaultSync;
                }
                catch (Exception ex)
                {
                    // The error is logged per agent and the loop continues with the next one.
                    logger.Error($"Unable to publish sync on agent {agent.AgentIdentifier}", ex);
                }
            }
        }

        /// <summary>
        /// Links the command to the library file named by model.RessourceId. A non-positive id with
        /// a Path is a direct transfer and is left alone. With neither id nor Path, a
        /// ManageApplicationModel of type Guid is left alone, other ManageApplicationModel types
        /// throw, and any other model goes on to the lookup with its non-positive id.
        /// </summary>
        private void UpdateFromTransferCommand(CommandPoco command, IModelTransfer model)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            if (model.RessourceId <= 0)
            {
                if (!string.IsNullOrWhiteSpace(model.Path))
                {
                    return;
                }

                // Cas spécial : Manage application avec type installation GUID.
                var manageApplicationModel = model as ManageApplicationModel;
                if (manageApplicationModel != null && manageApplicationModel.Type != InstallType.Guid && model.RessourceId <= 0 && string.IsNullOrWhiteSpace(model.Path))
                {
                    throw new ArgumentException("The resource id of the transfer model is not valid!", nameof(model));
                }
                if (manageApplicationModel != null && manageApplicationModel.Type == InstallType.Guid)
                {
                    return;
                }
            }

                var fileBase = _daoFileBase.Get(model.RessourceId);
                if (fileBase == null)
                {
                    // A resource id with no matching FileBasePoco stops the publication with
                    // NHibernate's ObjectNotFoundException.
                    throw new NHibernate.ObjectNotFoundException(model.RessourceId, typeof(FileBasePoco));
                }
                fileBase.Commands.Add(command);
                _daoFileBase.Update(fileBase);
        }

        /// <summary>
        /// Links library-based FTP updates to their file. Updates not done by library, or with an
        /// empty FullPath, are skipped.
        /// </summary>
        private void UpdateFromFtpUpdateCommand(CommandPoco command, FtpUpdateModel model)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            if (!model.DoByLibrary || string.IsNullOrEmpty(model.FullPath))
            {
                return;
            }

            int ressourceId;
            // Every "download/" is removed and the rest must be a positive integer: "download/42"
            // gives resource 42, while "download/abc" or "download/0" throws.
            if (!int.TryParse(model.FullPath.Replace("download/", ""), out ressourceId) || ressourceId <= 0)
            {
                throw new CustomException("The resource id of the update model is not valid!");
            }

            var fileBase = _daoFileBase.Get(ressourceId);
            if (fileBase == null)
            {
                throw new NHibernate.ObjectNotFoundException(ressourceId, typeof(FileBasePoco));
            }
            fileBase.Commands.Add(command);
            _daoFileBase.Save(fileBase);
        }

        /// <summary>
        /// For each monitoring rule command, only its first rule is examined. A START action gets a
        /// script deploy command per trigger that has a script. A STOP or RUNCE action without a
        /// matching START in the same task deletes that rule's assigned records for each target
        /// agent.
        /// </summary>
        private void AppendFileDeployInTaskWithMonitoringRules(TaskPoco task, IList<AgentPoco> agents)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // The list is built before the loop, so commands appended to task.Commands inside it
            // are not revisited. Each MonitoringRuleCommand model must cast to
            // MonitoringRuleModel.
            var monitoringModels = task.Commands.Where(x => x.BinaryCommand is MonitoringRuleCommand).Select(x => x.BinaryCommand.Model).Cast<MonitoringRuleModel>().ToList();

            foreach (var monitoringModel in monitoringModels)
            {
                if (monitoringModel.MonitorRules.Count <= 0)
                {
                    continue;
                }

                var monitorRule = monitoringModel.MonitorRules[0];
                switch (monitoringModel.Actions)
                {
                    case MonitoringRuleActions.START:
                        if (monitoringModel.MonitorRules.Count > 0)
                        {
                            foreach (var t in monitorRule.ConditionTriggers)
                            {
                                // Triggers without a script get empty script name and GUID fields,
                                // so nothing is deployed for them.
                                if (t.ScriptIdTrigger == 0)
                                {
                                    t.ScriptNameTrigger = "";
                                    t.ScriptGuidTrigger = "";
                                    continue;
                                }

                                var fileDeployCommand = CreateFileDeployCommand(t);
                                if (fileDeployCommand != null)
                                {
                                    task.Commands.Add(fileDeployCommand);
                                }
                            }
                        }
                        break;
                    case MonitoringRuleActions.STOP:
                    case MonitoringRuleActions.RUNCE:
                        // Remove the monitoring rule from the agent
                        var isStart = monitoringModels.Any(x => x.Actions == MonitoringRuleActions.START && x.MonitorRules.Any(y => y.Guid == monitorRule.Guid));
                        if (isStart == false)
                        {
                           // The "start" rule is not in the publish agent list : remove the "stop" and "runce" monitorrule in this agent 
                           foreach (var agent in agents)
                            {
                                // GetAllAndRemoved takes the agent and the rule Guid; a null
                                // result deletes nothing.
                                var datas = _daoMonitoringRuleAssigned.GetAllAndRemoved(agent, monitorRule.Guid);
                                if (datas != null)
                                {
                                    _daoMonitoringRuleAssigned.Delete(datas);
                                }
                            }

                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Builds a deploy command for the script file of a trigger and records the deployment on
        /// the trigger. A trigger whose script id is 0, or whose file cannot be found, returns null
        /// and the trigger is left unchanged.
        /// </summary>
        private CommandPoco CreateFileDeployCommand(ConditionTrigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }
            CommandPoco fileDeployCommand = null;
            if (trigger.ScriptIdTrigger != 0)
            {
                var fileBase = _daoFileBase.GetById(trigger.ScriptIdTrigger);
                if (fileBase != null)
                {
                    // The script goes to a target path named after a new GUID, and the same GUID
                    // is stored on the trigger as ScriptGuidTrigger, linking the rule to the
                    // deployed copy.
                    var targetGuid = Guid.NewGuid();
                    var fileDeployModel = new FileDeployModel
                    {
                        Name = fileBase.Filename,
                        RessourceId = trigger.ScriptIdTrigger,
                        ResourceGuid = fileBase.Guid,
                        IsMonitoringScript = true,
                        OverwriteFile = false,         // Pas d'overwrite si exit dans le dossier d'arrivé
                        TargetPath = targetGuid.ToString()
                    };
                    var deployCommand = new FileDeployCommand { Model = fileDeployModel };

                    fileDeployCommand = new CommandPoco
                    {
                        BinaryCommand = deployCommand,
                        CommandType = typeof(FileDeployCommand).ToString(),
                        Guid = Guid.NewGuid()  // Il faut enregistrer le Guid dans le CommandPoco
                    };
                    // The binary command's WebGuid mirrors the stored command's Guid, the same
                    // pairing used for the Wake-on-LAN and end-persistence commands.
                    deployCommand.WebGuid = fileDeployCommand.Guid;
                    trigger.ScriptNameTrigger = fileBase.Filename;
                    trigger.ScriptGuidTrigger = targetGuid.ToString();
                }
            }
            return fileDeployCommand;
        }

        public override string ToString()
        {
            // Name is set on every call before delegating, so the base ToString sees, for example,
            // "Policy Publisher" for PublisherType.Policy.
            Name = string.Format("{0} Publisher", PublisherType);
            return base.ToString();
        }

        /// <summary>
        /// Create the trigger data for the given task
        /// Used by GroupsJobs
        /// </summary>
        /// <param name="task">the task related to the trigger</param>
        /// <param name="taskAssigned">the assigned agent related to the trigger</param>
        /// <param name="transaction">the dao transaction</param>
        /// <param name="triggerType">the type of the trigger</param>
        /// <param name="isTaskAlreadyFail">if the trigger that we want to perform does not correspond to the actual state of the task (usefull for TaskFailed, TaskUnpersistedFailed)</param>
        public static void CreateAndPerformTaskDataTrigger(TaskPoco task, TaskAssignedPoco taskAssigned,
            DaoTransaction transaction, TriggerType triggerType, bool isTaskAlreadyFail = false,
            PublisherType publisherType = PublisherType.GroupJob, int publisherId = 0)
        {
            // Static form of the trigger step, used outside a publication. It can narrow the task
            // to one assignment with that agent's responses before passing it to the policies
            // engine, and it republishes any commands the engine returns on the same transaction.
            var daoFactory = new DaoFactory();
            // The recurrent task's configuration is loaded through NHibernateUtil.Initialize
            // before cloning, so the clone does not depend on loading it later.
            if (task is TaskRecurrentPoco)
            {
                // Force initialization of the "configuration" of the task
                NHibernate.NHibernateUtil.Initialize(((TaskRecurrentPoco)task).Configuration);
            }
            var taskClone = Utils.Clone<TaskPoco>(task);  
            if (taskAssigned != null)
            {
                // One task assigned for the "best match strategy"
                taskClone.AssignedAgents = new List<TaskAssignedPoco> { Utils.Clone<TaskAssignedPoco>(taskAssigned) };

                if (triggerType == TriggerType.TaskInProgressWithFailed ||
                    triggerType == TriggerType.TaskFailed ||
                    triggerType == TriggerType.TaskUnpersistedFailed)
                {
                    var daoCommandResponse = daoFactory.CreateDaoCommandResponse(transaction);
                    // For failure triggers, each cloned command's Responses is replaced by a
                    // one-element list holding this agent's response for it. The element is null
                    // when none matches, and SingleOrDefault throws when more than one matches.
                    var responses = daoCommandResponse.GetAllFromAgentAndTask(taskAssigned);
                    foreach (var command in taskClone.Commands)
                    {
                        command.Responses = new List<CommandResponsePoco> { responses.SingleOrDefault(x => x.Command.Id == command.Id) };
                    }
                }
            }

            ITriggerData triggerData = null;
            switch (triggerType)
            {
                case TriggerType.TaskUnpersisted:
                    triggerData = new TaskUnpersistedTriggerData() { Task = taskClone };
                    break;
                case TriggerType.TaskObsolete:
                    triggerData = new TaskObsoleteTriggerData() { Task = taskClone };
                    break;
                case TriggerType.TaskPublished:
                    triggerData = new TaskPublishedTriggerData() { Task = taskClone, PublisherId = publisherId, PublisherType = publisherType };
                    break;
                case TriggerType.TaskSucceeded:
                    triggerData = new TaskSucceededTriggerData() { Task = taskClone };
                    break;
                case TriggerType.TaskInProgressWithFailed:
                    triggerData = new TaskInProgressWithFailedData() { Task = taskClone };
                    break;
                case TriggerType.TaskStopped:
                    triggerData = new TaskStoppedTriggerData() { Task = taskClone };
                    break;
                case TriggerType.TaskResume:
                    triggerData = new TaskResumeTriggerData() { Task = taskClone };
                    break;
                case TriggerType.TaskFailed:
                    if (isTaskAlreadyFail)
                    {
                        taskClone.GroupNotification = null; // Do not publish notification, it has been done previously
                    }
                    triggerData = new TaskFailedTriggerData() { Task = taskClone };
                    break;
                case TriggerType.TaskUnpersistedFailed:
                    if (isTaskAlreadyFail)
                    {
                        taskClone.GroupNotification = null; // Do not publish notification, it has been done previously
                    }
                    triggerData = new TaskUnpersistedFailedTriggerData() { Task = taskClone };
                    break;
            }
            // Unlike the instance version, an empty returned array is also passed on, and the loop
            // in PublishPoliciesCommands then publishes nothing.
            var commands = AutomaticPoliciesEngine.PerformTriggerData(transaction, triggerData, -1);

            if (commands != null)
            {
                PublishPoliciesCommands(transaction, commands);
            }
        }

        /// <summary>
        /// Builds a name from a command and an agent. An empty CommandName gives "&lt;localized
        /// type name&gt; - &lt;machine&gt;", and a named PluginCommand gives "&lt;name&gt; -
        /// &lt;machine&gt;". For example, plugin "Inventory" on machine "PC01" gives "Inventory -
        /// PC01". Any other named command logs errors and keeps its CommandName. A null command or
        /// agent returns an empty string.
        /// </summary>
        private string GetTaskNameSingleCommand(CommandPoco command, AgentPoco agent)
        {
            var name = string.Empty;
            if (command != null && agent != null)
            {
                var binaryCommand = command.BinaryCommand;
                if (binaryCommand != null)
                {
                    name = binaryCommand.CommandName;

                    if (string.IsNullOrEmpty(name))
                    {
                        var localize = Localization.Instance[binaryCommand.GetType().Name];
                        name = string.Format("{0} - {1}", localize, agent.MachineName);
                    }
                    else if (binaryCommand is PluginCommand)
                    {
                        name = string.Format("{0} - {1}", binaryCommand.CommandName, agent.MachineName);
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
                Logger.GetLogger(this).Error("The command is null : " + (command == null));
                Logger.GetLogger(this).Error("The agent is null : " + (agent == null));
            }

            return name;
        }

        /// <summary>
        /// Create a task from a task template and publish it to the agents
        /// </summary>
        /// <param name="taskPoco"></param>
        /// <param name="agents"></param>
        /// <param name="daoTransaction"></param>
        /// <param name="recipeId"></param>
        /// <returns></returns>
        public static bool PublishPoliciesTask(TaskPoco taskPoco, IList<AgentPoco> agents, DaoTransaction daoTransaction, int recipeId)
        {
            // This returns true only after a successful commit. Failures are only logged
            // at Debug level.
            var success = false;
            // Holds either a new transaction or the caller's one; the finally block closes its
            // session in both cases.
            DaoTransaction transaction = null;
            try
            {
                var daoFactory = new DaoFactory();
                // Without a caller transaction a new one is begun here; with one, the commit and
                // session close below also act on the caller's transaction.
                if (daoTransaction == null)
                {
                    transaction = daoFactory.CreateDaoTransaction();
                    transaction.Begin(false);
                }
                else
                {
                    transaction = daoTransaction;
                }
                if (taskPoco.TemplateSource != null)
                {
                    // The template's last publication date is the current UTC time and its
                    // publisher is the recipe, replacing the values that PublishTask itself would
                    // set from the task.
                    taskPoco.TemplateSource.LastPublicationDate = DateTime.UtcNow;
                    taskPoco.TemplateSource.LastPublisherType = PublisherType.Recipe;
                    taskPoco.TemplateSource.LastPublisherId = recipeId;
                }
                using (var publisher = new Publisher(daoFactory, daoTransaction))
                {
                    publisher.PublisherType = PublisherType.Recipe;
                    publisher.PublisherId = recipeId;
                    //Publish
                    publisher.PublishTask(taskPoco, agents);
                }
                // success is set only after Commit returns, so an exception in publishing or
                // committing returns false.
                transaction.Commit();
                success = true;

                // The template list is refreshed only after a successful commit and only for tasks
                // that came from a template.
                if (taskPoco.TemplateSource != null)
                {
                    //On refrsh la liste des tâches
                    AsyncRequestEngine.Instance.RefreshTemplatesList();
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger((string)null).Debug("Impossible to publish action", e);
            }
            finally
            {
                transaction?.CloseSession();
            }
             return success;
        }

        /// <summary>
        /// Builds the Wake-on-LAN command that PublishTask inserts first. MacsToWakeUp stays null
        /// until UpdateMacAddressesForWakeOnLan fills it, and AddedByPublisher marks the command as
        /// added by this class. The CommandPoco Guid reuses the binary command's WebGuid.
        /// </summary>
        private CommandPoco CreateWakeOnLanCommand()
        {
            var wolModel = new WakeOnLanModel { MacsToWakeUp = null };
            var wolCommand = new WakeOnLanCommand { Model = wolModel, WebGuid = Guid.NewGuid(), AddedByPublisher = true };

            return new CommandPoco
            {
                BinaryCommand = wolCommand,
                CommandType = typeof(WakeOnLanCommand).ToString(),
                Guid = wolCommand.WebGuid
            };
        }

        /// <summary>
        /// Builds the end-persistence command that PublishTask appends. Like the Wake-on-LAN
        /// command, the stored Guid reuses the binary command's new WebGuid.
        /// </summary>
        private CommandPoco CreateEndPersistanceTaskCommand()
        {
            var endPersistenceCommand = new EndPersistantModeCommand { Model = new EndPersistantModeModel(), WebGuid = Guid.NewGuid() };

            return new CommandPoco
            {
                BinaryCommand = endPersistenceCommand,
                CommandType = typeof(EndPersistantModeCommand).ToString(),
                Guid = endPersistenceCommand.WebGuid
            };
        }
    }
}
