/*
 * Loads the monitoring rules assigned to this manager at start-up and runs them in a single shared
 * monitor engine, and builds tasks that send monitoring rules to agents. MonitoringExtension.Start
 * takes the executor and manager Guid from the dispatcher extension and gets the one
 * ManagerMonitorEngine. It then reads, in a read-only transaction, the rules assigned to the agent
 * record with that Guid and passes them to the engine. ManagerMonitorEngine supplies
 * ManagerActionnerQueueObserver, whose ExecuteCommand override copies condition results into
 * monitoring-aware command models and queues the rule's response task on the executor.
 * PublisherMonitoring converts a MonitoringRulePoco into MonitorRule entities wrapped in add or
 * remove MonitoringRuleCommands, and publishes them as tasks through a Publisher that uses the
 * transaction given to its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Engine.Pulse;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Manager.Extension;
using Miletia.Common.Command;
using Miletia.Manager.Commands;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Commands;
using Miletia.SchedulingEngine;

namespace Miletia.Manager.Monitoring
{
    /// <summary>
    /// Manager extension that starts the manager-side monitor engine with the rules stored for the
    /// manager's own agent record.
    /// </summary>
    public class MonitoringExtension : IExtensionStartable, IManagerExtension
    {
        /// <summary>
        /// Null until Start runs; it holds the shared engine returned by
        /// ManagerMonitorEngine.GetInstance.
        /// </summary>
        private MonitorEngine monitorEngine;
        public IManager Manager { get; private set; }
        /// <summary>
        /// The manager's Guid, copied from the dispatcher extension in Start; GetMonitorRules looks
        /// the agent record up by it, so it must be set before that call.
        /// </summary>
        private Guid managerGuid;

        public MonitoringExtension(IManager manager)
        {
            Manager = manager;
        }

        /// <summary>
        /// Order matters: the dispatcher extension supplies both the executor for the engine and
        /// managerGuid, and managerGuid has to be assigned before GetMonitorRules reads it.
        /// </summary>
        public void Start()
        {
            var dispatcherExtension = Manager.Extensions.GetExtension<IDispatcherExtension>();
            monitorEngine = ManagerMonitorEngine.GetInstance(dispatcherExtension.Executor, Manager.PulseEngine);
            managerGuid = dispatcherExtension.ManagerGuid;

            IList<MonitorRule> monitorRules = GetMonitorRules();

            // The rules are loaded even if no engine was returned; in that case they are simply
            // not used.
            if (monitorEngine != null)
                monitorEngine.Initialize(monitorRules);
        }

        /// <summary>
        /// Returns null, not an empty list, when no agent record matches managerGuid; otherwise
        /// returns the assigned rules converted into MonitorRule entities.
        /// </summary>
        private IList<MonitorRule> GetMonitorRules()
        {
            IList<MonitorRule> monitorRules = null;
            DaoFactory daoFactory = new DaoFactory();
            DaoTransaction transaction = daoFactory.CreateDaoTransaction();
            // Only reads are done here, so the transaction is marked read-only.
            transaction.IsReadOnly = true;
            DaoAgent daoAgent = daoFactory.CreateDaoAgent(transaction);
            // The second argument is passed as null.
            DaoMonitoringRuleAssigned daoTask = daoFactory.CreateDaoMonitoringRuleAssigned(transaction, null);
            AgentPoco agentPoco = daoAgent.Get(managerGuid);

            if (agentPoco != null)
            {
                var monitoringRulesAssignedPoco = daoTask.GetAllFromAgent(agentPoco);
                // The adapter conversion uses the same transaction, so it has to finish before the
                // session is closed below.
                monitorRules = AdapterFactory.GetManagerAdapter(transaction).ExtractList<MonitoringRuleAssignedPoco, MonitorRule>(monitoringRulesAssignedPoco);
            }

            transaction.CloseSession();

            return monitorRules;
        }
    }

    /// <summary>
    /// Manager-side monitor engine that plugs in the manager's queue observer and can force an
    /// immediate check of a rule.
    /// </summary>
    public class ManagerMonitorEngine : MonitorEngine
    {
        protected ManagerMonitorEngine(Miletia.Common.Agent.IExecutor service, IPulseEngine pulseEngine) : base(service, pulseEngine)
        {

        }
        /// <summary>
        /// Lazily creates one engine under a lock; the lock and the instance field are inherited,
        /// not declared here. Only the first call's executor and pulse engine are used; later calls
        /// return the existing engine and ignore their arguments.
        /// </summary>
        public static MonitorEngine GetInstance(Miletia.Common.Agent.IExecutor service, IPulseEngine pulseEngine)
        {
            lock (lockInstance)
            {
                if (instance == null)
                {
                    instance = new ManagerMonitorEngine(service, pulseEngine);
                }
            }

            return instance;
        }

        /// <summary>
        /// Replaces the base observer with the manager's singleton, which is built with the
        /// executor this engine was created with.
        /// </summary>
        protected override ActionnerQueueObserver GetActionnerQueueObserver()
        {
            return ManagerActionnerQueueObserver.GetInstance(agentService);
        }

        /// <summary>
        /// For each condition trigger of the rule, resolves a trigger object from the trigger's
        /// property and calls ForceCheck on it right away instead of waiting for the schedule.
        /// </summary>
        public void ForceCheckRule(MonitorRule monitorRule)
        {
            foreach(var conditionTrigger in monitorRule.ConditionTriggers)
            {
                // Arguments handed to the trigger lookup, in this order: the rule, the condition,
                // and the executor.
                object[] args = { monitorRule, conditionTrigger, agentService };

                var manageMonitorTrigger = GetTriggerFromProperty<IManagerMonitorTrigger>(conditionTrigger.PropertyTrigger, args);

                // When the lookup gives null for this condition, the condition is skipped rather
                // than failing the whole rule.
                manageMonitorTrigger?.ForceCheck();
            }
        }
    }

    /// <summary>
    /// Observer that, on the manager, fills monitoring command models with the condition results
    /// before queuing the rule's response task.
    /// </summary>
    public class ManagerActionnerQueueObserver : ActionnerQueueObserver
    {
        /// <summary>
        /// Same lazy singleton pattern as ManagerMonitorEngine.GetInstance: the first caller's
        /// executor is kept, and later arguments are ignored.
        /// </summary>
        public static ActionnerQueueObserver GetInstance(Miletia.Common.Agent.IExecutor agentService)
        {
            lock (lockInstance)
            {
                if (instance == null)
                {
                    instance = new ManagerActionnerQueueObserver(agentService);
                }
            }

            return instance;
        }
        protected ManagerActionnerQueueObserver(Miletia.Common.Agent.IExecutor service) : base(service)
        {

        }

        /// <summary>
        /// Only commands whose model implements IModelCommandMonitoring are changed; all other
        /// commands in the rule's task are left as they are.
        /// </summary>
        protected override void ExecuteCommand(MonitorRule monitorRule, ModelMonitoring model)
        {
            foreach (ICommand<IModelCommand> command in monitorRule.Task.Commands)
            {
                var modelCommandMonitoring = command.Model as IModelCommandMonitoring;

                if (modelCommandMonitoring != null)
                {
                    // A fresh map is created for each command, so values from an earlier execution
                    // never carry over.
                    modelCommandMonitoring.MonitoringValues = new MonitoringAlertResultMap();

                    // Each condition result is keyed by its condition property and stores that
                    // condition's values.
                    foreach (var alertResult in model.ConditionResults)
                        modelCommandMonitoring.MonitoringValues.Add(alertResult.ConditionProperty, alertResult.Values);
                }
            }

            // Runs after the models are filled, so the queued response task carries the current
            // monitoring values.
            base.agentService.AddMonitorRuleResponseTask(monitorRule);
        }
    }

    /// <summary>
    /// Builds and publishes monitoring-rule add and remove tasks for agents, using the DAO
    /// transaction passed to its constructor.
    /// </summary>
    public class PublisherMonitoring
    {
        private DaoTransaction Transaction;
        public PublisherMonitoring(DaoTransaction transaction)
        {
            Transaction = transaction;
        }

        /// <summary>
        /// Publishes one task holding a remove command followed by an add command. Because the
        /// remove comes first, an agent unloads the old copy of the rule before it loads the edited
        /// one.
        /// </summary>
        public void PublishEditRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco, UserPoco loggedUser)
        {
            IList<MonitorRule> lsRules = new List<MonitorRule>();
            TaskPoco taskPoco = new TaskPoco();
            taskPoco.Commands.Add(PrepareMonitoringCommandRemove(monitoringRulePoco));

            lsRules.Clear();
            lsRules.Add(ExtractEntity(monitoringRulePoco));
            taskPoco.Commands.Add(CommandPocoAdd(monitoringRulePoco, lsRules));

            taskPoco.Name = string.Format(Localization.Instance["Monitoring_command_edit"], monitoringRulePoco.Name);

            // Nothing is published when the list of agents is empty; the task built above is
            // simply discarded.
            if (agentPocos.Count > 0)
            {
                using (Publisher pubSchedule = new Publisher(new DaoFactory(), Transaction))
                {
                    // Edits are recorded as published by the logged-in user.
                    pubSchedule.PublisherType = PublisherType.User;
                    pubSchedule.PublisherId = loggedUser.Id;
                    pubSchedule.PublishTask(taskPoco, agentPocos);
                }
            }
        }

        /// <summary>
        /// Appends to rulesToRemove the assignments the DAO reports as out of scope for this agent
        /// and group, so several agents can be collected before one PublishRemoveRule call.
        /// </summary>
        public void AddRulesOutOfScopeForAgent(AgentPoco agent,GroupManual group,DaoMonitoringRuleAssigned daoMonitoringRuleAssigned,List<MonitoringRuleAssignedPoco> rulesToRemove)
        {
            rulesToRemove.AddRange(daoMonitoringRuleAssigned.GetAllRulesAssignedOutOfScope(agent, group));
        }

        /// <summary>
        /// Same remove-then-add task as PublishEditRule; only the task name differs, depending on
        /// whether the rule is now enabled.
        /// </summary>
        public void PublishNewStateRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco, UserPoco loggedUser)
        {

            #region NewState
            IList<MonitorRule> lsRules = new List<MonitorRule>();
            TaskPoco taskPoco = new TaskPoco();
            taskPoco.Commands.Add(PrepareMonitoringCommandRemove(monitoringRulePoco));

            lsRules.Clear();
            lsRules.Add(ExtractEntity(monitoringRulePoco));
            taskPoco.Commands.Add(CommandPocoAdd(monitoringRulePoco, lsRules));

            taskPoco.Name = (monitoringRulePoco.Enabled ? string.Format(Localization.Instance["Monitoring_command_activate"], monitoringRulePoco.Name) : string.Format(Localization.Instance["Monitoring_command_deactivate"], monitoringRulePoco.Name));

            if (agentPocos.Count > 0)
            {
                using (Publisher pubSchedule = new Publisher(new DaoFactory(), Transaction))
                {
                    pubSchedule.PublisherType = PublisherType.User;
                    pubSchedule.PublisherId = loggedUser.Id;
                    pubSchedule.PublishTask(taskPoco, agentPocos);
                }
            }
            #endregion
        }

        /// <summary>
        /// Converts a stored rule into the MonitorRule entity sent to agents. Task is null when the
        /// rule has no template.
        /// </summary>
        public MonitorRule ExtractEntity(MonitoringRulePoco monitoringRulePoco)
        {
            Task binaryCommand = null;

            if (monitoringRulePoco.Template != null)
            {
                var command = ManagerCommon.GetTaskFromTemplate(monitoringRulePoco.Template);
                binaryCommand = AdapterFactory.GetManagerAdapter(Transaction).Extract<Task>(command);
            }

            IList<ConditionTrigger> conditionTriggers = new List<ConditionTrigger>();

            // Conditions flagged Removed are left out, so agents load only the conditions that are
            // still active.
            foreach (var conditionTriggerPoco in monitoringRulePoco.ConditionTriggers.Where(x => !x.Removed))
            {
                ConditionTrigger conditionTriggerAdd = new ConditionTrigger() { Guid = conditionTriggerPoco.Guid, OperatorTrigger = conditionTriggerPoco.Operator, ParamsTrigger = conditionTriggerPoco.Params, PropertyTrigger = conditionTriggerPoco.Property, ValueTrigger = conditionTriggerPoco.Value, InvertTrigger = conditionTriggerPoco.Invert, ScriptIdTrigger = conditionTriggerPoco.ScriptId, NbOfCheckingTrigger = conditionTriggerPoco.NbOfCheckingTrigger, FrequencyUnit = conditionTriggerPoco.FrequencyUnit, CheckFrequency = conditionTriggerPoco.CheckFrequency, PluginAction = conditionTriggerPoco.PluginAction, PluginName = conditionTriggerPoco.PluginName };
                conditionTriggers.Add(conditionTriggerAdd);
            }

            MonitorRule monitoringRule = new MonitorRule()
            {
                Name = monitoringRulePoco.Name,
                Enable = monitoringRulePoco.Enabled,
                Guid = monitoringRulePoco.Guid,
                ConditionTriggers = conditionTriggers,
                Task = binaryCommand,
                CheckFrequency = monitoringRulePoco.FrequencyValue,
                FrequencyUnit = monitoringRulePoco.FrequencyUnit,
                TypeAlert = monitoringRulePoco.TypeAlert,
                Md5Hash = monitoringRulePoco.Md5Hash,
                EvaluateOr = monitoringRulePoco.EvaluateOr
            };

            return monitoringRule;
        }

        /// <summary>
        /// Wraps the given rules in an Add MonitoringRuleCommand under a new Guid.
        /// </summary>
        private CommandPoco CommandPocoAdd(MonitoringRulePoco rulePoco, IList<MonitorRule> monitorRules)
        {

            var commandPoco = new CommandPoco()
            {
                BinaryCommand = new MonitoringRuleCommand() { Model = new MonitoringRuleModel() { Actions = MonitoringRuleActions.Add, MonitorRules = monitorRules } },
                CommandType = typeof(MonitoringRuleCommand).ToString(),
                Guid = Guid.NewGuid(),
            };
            // The binary command carries the same Guid as the CommandPoco that stores it.
            commandPoco.BinaryCommand.WebGuid = commandPoco.Guid;
            commandPoco.BinaryCommand.CommandName = string.Format(Localization.Instance["Monitoring_command_load"], rulePoco.Name);
            return commandPoco;
        }

        /// <summary>
        /// Builds a Remove command whose rule holds only the Guid, the Md5Hash, and each
        /// condition's script id and Guid.
        /// </summary>
        public CommandPoco PrepareMonitoringCommandRemove(MonitoringRulePoco monitoringRulePoco)
        {
            IList<MonitorRule> lsMonitoringRule = new List<MonitorRule>();
            MonitorRule monitoringRule = new MonitorRule() { Guid = monitoringRulePoco.Guid, Md5Hash = monitoringRulePoco.Md5Hash };

            // Unlike ExtractEntity, this loop also keeps conditions flagged Removed, so the remove
            // command also lists conditions that ExtractEntity no longer sends.
            foreach (var conditionTriggerPoco in monitoringRulePoco.ConditionTriggers)
            {
                monitoringRule.ConditionTriggers.Add(new ConditionTrigger() { ScriptIdTrigger = conditionTriggerPoco.ScriptId, Guid = conditionTriggerPoco.Guid });
            }
            lsMonitoringRule.Add(monitoringRule);

            var commandPoco = new Miletia.Manager.Common.Domain.Tasks.CommandPoco()
            {
                BinaryCommand = new MonitoringRuleCommand() { Model = new MonitoringRuleModel() { Actions = MonitoringRuleActions.Remove, MonitorRules = lsMonitoringRule } },
                CommandType = typeof(MonitoringRuleCommand).ToString(),
                Guid = Guid.NewGuid(),
            };
            commandPoco.BinaryCommand.WebGuid = commandPoco.Guid;
            commandPoco.BinaryCommand.CommandName = string.Format(Localization.Instance["Monitoring_command_unload"], monitoringRulePoco.Name);
            return commandPoco;
        }

        /// <summary>
        /// Publishes an unload task attributed to the control system, with publisher id 0. Unlike
        /// the edit and state publishers, it does not check whether the agent list is empty.
        /// </summary>
        public void PublishRemoveRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco, bool isHidden = false)
        {
            TaskPoco taskPoco = new TaskPoco();
            taskPoco.Commands.Add(PrepareMonitoringCommandRemove(monitoringRulePoco));
            taskPoco.Name = string.Format(Localization.Instance["Monitoring_command_unload"], monitoringRulePoco.Name);
            taskPoco.Hidden = isHidden;

            using (Publisher pubSchedule = new Publisher(new DaoFactory(), Transaction))
            {
                pubSchedule.PublisherType = PublisherType.ControlSystem;
                pubSchedule.PublisherId = 0;
                pubSchedule.PublishTask(taskPoco, agentPocos);
            }
        }

        /// <summary>
        /// Unloads an already-built MonitorRule from a single agent. The task is always hidden, and
        /// no command name is set.
        /// </summary>
        public void PublishTaskRemoveRule(MonitorRule rule, AgentPoco agent)
        {
            IList<MonitorRule> lsMonitoringRule = new List<MonitorRule>();
            lsMonitoringRule.Add(rule);
            var commandPoco = new CommandPoco()
            {
                BinaryCommand = new MonitoringRuleCommand() { Model = new MonitoringRuleModel() { Actions = MonitoringRuleActions.Remove, MonitorRules = lsMonitoringRule } },
                CommandType = typeof(MonitoringRuleCommand).ToString(),
                Guid = Guid.NewGuid(),
            };
            commandPoco.BinaryCommand.WebGuid = commandPoco.Guid;

            TaskPoco taskPoco = new TaskPoco();
            taskPoco.Commands.Add(commandPoco);
            taskPoco.Hidden = true;

            using (Publisher pubSchedule = new Publisher(new DaoFactory(), Transaction))
            {
                pubSchedule.PublisherType = PublisherType.ControlSystem;
                pubSchedule.PublisherId = 0;
                pubSchedule.PublishTask(taskPoco, agent);
            }
        }


        /// <summary>
        /// Groups the assignments by their rule, so that each rule gets one hidden unload task sent
        /// to all of its agents. For example, rule A assigned to agents 1 and 2 plus rule B
        /// assigned to agent 3 gives two tasks: A to agents 1 and 2, and B to agent 3.
        /// </summary>
        public void PublishRemoveRule(IList<MonitoringRuleAssignedPoco> rulesToRemove)
        {

            foreach (var rulesDeleted in rulesToRemove.GroupBy(x => x.MonitoringRule))
            {
                List<AgentPoco> lsAgentToUnload = rulesDeleted.Select(x => x.Agent).ToList();
                PublishRemoveRule(lsAgentToUnload, rulesDeleted.Key, true);
            }
        }
    }
}
