/*
 * Maintains short-lived performance monitoring rules on agents, all through DAOs created on the
 * one transaction given to the constructor. manageStartRule needs an online agent. It first
 * cancels pairs of waiting add and remove rule tasks that undo each other. It then keeps the
 * newest still-valid rule for the requested property, removes the other rules of that property,
 * and creates and publishes a new rule when none is left. Each change reaches the agents as a
 * hidden task that holds a single MonitoringRuleCommand and is published through Publisher.
 * RemoveRule turns a guid string into a stored rule and publishes a remove command to the agents
 * still assigned to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine;

namespace Miletia.Manager.Monitoring
{
    public class MonitorUtils
    {
        /// <summary>
        /// Lifetime in minutes of a newly created rule: its ExpirationTime is set to the current
        /// UTC time plus this value.
        /// </summary>
        public const int PerfLifetime = 30;

        private readonly DaoTransaction daoTransaction;
        private readonly DaoFactory daoFactory;

        /// <summary>
        /// True when a command adds or removes rules. A task counts as add/remove only when every
        /// one of its rule commands passes this test.
        /// </summary>
        readonly Func<MonitoringRuleCommand, bool> isAddOrRemoveRuleMonitoringRuleCommand = command =>
                command.Model.Actions == MonitoringRuleActions.AddRule ||
                command.Model.Actions == MonitoringRuleActions.RemoveRule;

        public MonitorUtils(DaoTransaction daoTransaction)
        {
            this.daoFactory = new DaoFactory();
            this.daoTransaction = daoTransaction;
        }

        /// <summary>
        /// Returns the Waiting or Pending tasks that carry a rule for the property named by type. A
        /// command qualifies only if all of its rules have the given alert type and no condition
        /// triggers in the command itself. Each qualifying rule is then reloaded by guid, and the
        /// task is kept when the stored rule has exactly one trigger whose Property equals type. A
        /// task is added once even if several rules match, and null input yields an empty list.
        /// </summary>
        private IList<TaskPoco> FilterTasksMonitoringRule(IList<TaskPoco> tasks, string type, MonitorRuleTypeAlert typeAlert = MonitorRuleTypeAlert.Alert)
        {
            var performanceTasks = new List<TaskPoco>();
            var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(this.daoTransaction);

            if (tasks != null)
            {
                Func<MonitorRule, bool> isPerfTypeMonitorRule =
                    monitorRule => monitorRule.TypeAlert == typeAlert && monitorRule.ConditionTriggers.Count == 0;

                Func<TaskPoco, bool> isTaskPocoWaiting = task =>
                    task.State == TaskPoco.TaskResponseState.Waiting ||
                    task.State == TaskPoco.TaskResponseState.Pending;

                Func<MonitoringRuleCommand, bool> isMonitoringRuleCommandHasPerfTypeMonitorRule =
                    command => command.Model.MonitorRules.All(isPerfTypeMonitorRule);

                foreach (var task in tasks.Where(isTaskPocoWaiting))
                {
                    var monitorRulesWithPerfRule = task.GetBinaryCommands<MonitoringRuleCommand>()
                        .Where(isMonitoringRuleCommandHasPerfTypeMonitorRule)
                        .SelectMany(x => x.Model.MonitorRules);

                    foreach (var monitorRule in monitorRulesWithPerfRule)
                    {
                        var monitoringRulePoco = daoMonitoringRule.Get(monitorRule.Guid);

                        // The stored rule, not the command copy, supplies the trigger, since the
                        // command's own trigger list is empty for every rule that reaches this
                        // point.
                        if (monitoringRulePoco.ConditionTriggers.Count == 1 && monitoringRulePoco.ConditionTriggers[0].Property == type
                            && !performanceTasks.Contains(task))
                        {
                            performanceTasks.Add(task);
                        }
                    }
                }
            }

            return performanceTasks;
        }

        /// <summary>
        /// Returns the guid of the rule the agent should use for the property type. time is the
        /// reuse window in minutes, alertTime becomes FrequencyValue and frequencyAlert is cast to
        /// MonitorRuleFrequencyUnit for a new rule.
        /// </summary>
        public string manageStartRule(AgentPoco agent, string type, double time, int alertTime, int frequencyAlert)
        {
            var lastPulse = daoFactory.CreateDaoLastPulse(daoTransaction).Get(agent.Id);
            // An offline agent stops the whole call before any task or rule is touched.
            if (!lastPulse.IsOnline)
            {
				throw new LocalizedException("PublishPerfMonitor_AgentOfflineError");
            }

            var daoTask = daoFactory.CreateDaoTask(this.daoTransaction);
            
			var monitorRuleTask = daoFactory.CreateDaoTaskManager(this.daoTransaction)
				.GetAllWithCommand<MonitoringRuleCommand>(agent);

            var tasksMonitoringRule = this.FilterTasksMonitoringRule(monitorRuleTask, type, MonitorRuleTypeAlert.Alert);
            // Each Alert task still available and made only of add/remove commands is paired with
            // an inverse task found in this same Alert list.
            foreach (var task in new List<TaskPoco>(tasksMonitoringRule))
            {
                if (task.State != TaskPoco.TaskResponseState.NotAvailable)
                {
                    var monitoringRuleCommands = task.GetBinaryCommands<MonitoringRuleCommand>();
                    if (monitoringRuleCommands.All(this.isAddOrRemoveRuleMonitoringRuleCommand))
                    {
                        this.SetAddOrRemovePerfRuleTaskAsObsolete(daoTask, task, monitoringRuleCommands, tasksMonitoringRule);
                    }
                }
            }

            // Remove-type tasks are handled the same way, but their inverse is still looked for in
            // the Alert list tasksMonitoringRule.
            foreach (var task in new List<TaskPoco>(this.FilterTasksMonitoringRule(monitorRuleTask, type, MonitorRuleTypeAlert.Remove)))
            {
                if (task.State != TaskPoco.TaskResponseState.NotAvailable)
                {
                    var monitoringRuleCommands = task.GetBinaryCommands<MonitoringRuleCommand>();
                    if (monitoringRuleCommands.All(this.isAddOrRemoveRuleMonitoringRuleCommand))
                    {
                        this.SetAddOrRemovePerfRuleTaskAsObsolete(daoTask, task, monitoringRuleCommands, tasksMonitoringRule);
                    }
                }
            }
            
            var rulePerf = daoFactory.CreateDaoMonitoringRule(this.daoTransaction).GetAllPerfRuleFromAgent(agent);

            // A rule is kept when every trigger has this property, so a rule with no triggers also
            // passes. Newest DateStart comes first.
            var ruleTypeList = rulePerf
                .Where(rule => rule.ConditionTriggers.All(x => x.Property == type))
                .OrderByDescending(d => d.DateStart)
                .ToList();

            MonitoringRulePoco monitoringRulePoco = null;
            if (ruleTypeList.Count > 0)
            {
                // Takes the newest rule not removed whose DateStart plus time minutes is still
                // ahead of now. With time 10, a rule started 4 minutes ago is reused, while one
                // started 12 minutes ago is not.
                monitoringRulePoco = ruleTypeList
                    .FirstOrDefault(x => x.DateStart.AddMinutes(time).CompareTo(DateTime.UtcNow) > 0 && !x.Removed);

                // Every other rule of this property gets a remove task. When no rule was reusable,
                // monitoringRulePoco is null, so Except drops nothing and all of them are removed.
                var listRuleToRemove = ruleTypeList.Except(new List<MonitoringRulePoco> {monitoringRulePoco});
                foreach (var monitoringRulePocoToRemove in listRuleToRemove)
                {
                    RemoveRule(monitoringRulePocoToRemove.Guid.ToString());
                }
            }

            if (monitoringRulePoco == null)
            {
                var agentList = new List<AgentPoco> {agent};
                // The new rule is saved and assigned before the add task is published to this
                // single agent.
                monitoringRulePoco = CreateRuleMonitoring(agent, type, alertTime, frequencyAlert, DateTime.UtcNow.AddMinutes(PerfLifetime));
                PublishAddRule(agentList, monitoringRulePoco);
            }

            return monitoringRulePoco.Guid.ToString();
        }

        /// <summary>
        /// predicate is tested on each command of the candidate. The guid comparison is
        /// order-sensitive and needs equal lengths.
        /// </summary>
        private bool Inverse(TaskPoco task, IList<Guid> guids, Func<MonitoringRuleCommand, bool> predicate) 
        {
			var commands = task.GetBinaryCommands<MonitoringRuleCommand>();

            // A task already NotAvailable, or with any command that is not add or remove, is not an
            // inverse. With no commands, All is true and the empty guid sequence is compared.
            if (task.State == TaskPoco.TaskResponseState.NotAvailable) {
                return false;
            }

            if (commands.All(predicate)) {
                return commands.SelectMany(c => c.Model.MonitorRules.Select(m => m.Guid))
                    .SequenceEqual(guids);
            }

            return false;
        }

		/// <summary>
		/// Gathers the rule guids of the task in command order. If a matching inverse task exists,
		/// both tasks become NotAvailable and are saved. The NotAvailable checks in manageStartRule
		/// and Inverse then skip them, so neither can be paired again.
		/// </summary>
		private void SetAddOrRemovePerfRuleTaskAsObsolete(DaoTask daoTask, TaskPoco task, 
            IList<MonitoringRuleCommand> monitoringRuleCommands, IList<TaskPoco> waitingTasksMonitoringRule)
        {
            var guidsToSetObsolete = monitoringRuleCommands
                .SelectMany(x => x.Model.MonitorRules.Select(m => m.Guid)).ToList();
            
            // Inverse returns true only for an available add/remove task over the same guids in the
            // same order; the task itself is skipped. The first candidate that passes is taken, so
            // the match depends on list order.
            var taskToRemove = waitingTasksMonitoringRule.FirstOrDefault(x => x != task && this.Inverse(x, guidsToSetObsolete, this.isAddOrRemoveRuleMonitoringRuleCommand));

			if (taskToRemove != null) {
				task.State = TaskPoco.TaskResponseState.NotAvailable;
				taskToRemove.State = TaskPoco.TaskResponseState.NotAvailable;
				daoTask.SaveOrUpdate(task);
				daoTask.SaveOrUpdate(taskToRemove);
			}
        }

        /// <summary>
        /// Builds a single AddRule command for the rule. Triggers marked removed are left out of
        /// the copy, and the rule's stored Md5Hash and ExpirationTime go with it.
        /// </summary>
        private void PublishAddRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco)
        {
            IList<MonitorRule> monitorRulesCommand = new List<MonitorRule>();
            var task = new TaskPoco();
            IList<ConditionTrigger> conditionTriggers = new List<ConditionTrigger>();

            foreach (ConditionTriggerPoco conditionTriggerPoco in monitoringRulePoco.ConditionTriggers.Where(x => !x.Removed))
            {
                ConditionTrigger conditionTrigger = new ConditionTrigger
                {
                    Guid = conditionTriggerPoco.Guid,
                    OperatorTrigger = conditionTriggerPoco.Operator,
                    ParamsTrigger = conditionTriggerPoco.Params,
                    PropertyTrigger = conditionTriggerPoco.Property,
                    ValueTrigger = conditionTriggerPoco.Value,
                    InvertTrigger = conditionTriggerPoco.Invert,
                    NbOfCheckingTrigger = conditionTriggerPoco.NbOfCheckingTrigger
                };

                conditionTriggers.Add(conditionTrigger);
            }

            monitorRulesCommand.Add(new MonitorRule
            {
                Name = monitoringRulePoco.Name,
                Enable = monitoringRulePoco.Enabled,
                ConditionTriggers = conditionTriggers,
                Guid = monitoringRulePoco.Guid,
                CheckFrequency = monitoringRulePoco.FrequencyValue,
                FrequencyUnit = monitoringRulePoco.FrequencyUnit,
                TypeAlert = monitoringRulePoco.TypeAlert,
                Md5Hash = monitoringRulePoco.Md5Hash,
                ExpirationTime = monitoringRulePoco.ExpirationTime
            });

            var argCommand = new CommandPoco
            {
                BinaryCommand = new MonitoringRuleCommand
                {
                    Model = new MonitoringRuleModel
                    {
                        Actions = MonitoringRuleActions.AddRule,
                        MonitorRules = monitorRulesCommand
                    }
                },
                CommandType = typeof(MonitoringRuleCommand).ToString(),
                Guid = Guid.NewGuid()
            };

            // The command and its payload share the same guid.
            argCommand.BinaryCommand.WebGuid = argCommand.Guid;
            task.Commands.Add(argCommand);

	        // Marked hidden, as is the remove task below.
	        task.Hidden = true;

            // Published as a client with id 0, and the publisher is disposed once the task is
            // sent.
            using (var publisher = new Publisher(this.daoFactory, this.daoTransaction))
			{
				publisher.PublisherType = PublisherType.Client;
				publisher.PublisherId = 0;
				publisher.PublishTask(task, agentPocos);
			}
        }

        /// <summary>
        /// Creates an enabled Alert rule that starts now and holds one trigger on the property
        /// type, checked once. The rule is saved first and then assigned to the agent.
        /// </summary>
        private MonitoringRulePoco CreateRuleMonitoring(AgentPoco agent, string type, int alertTime, int frequencyAlert, DateTime expirationTime)
        {
            var daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(this.daoTransaction);
            var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(this.daoTransaction);

            var rule = new MonitoringRulePoco
            {
                Guid = Guid.NewGuid(),
                Name = "Device Performance Rule",
                Enabled = true,
                DateStart = DateTime.UtcNow,
                TypeAlert = MonitorRuleTypeAlert.Alert,
                FrequencyUnit = (MonitorRuleFrequencyUnit) frequencyAlert,
                FrequencyValue = alertTime,
                ExpirationTime = expirationTime
            };

            var conditionTriggerPoco = new ConditionTriggerPoco
            {
                Property = type,
                Guid = Guid.NewGuid(),
                NbOfCheckingTrigger = 1
            };

            rule.ConditionTriggers.Add(conditionTriggerPoco);
            
            // The checksum is computed only after the trigger has been added, so the trigger is
            // part of the hashed rule.
            rule.Md5Hash = Utils.Checksum(rule);
            daoMonitoringRule.SaveOrUpdate(rule);

            var monitoringRuleAssigned = new MonitoringRuleAssignedPoco(agent, rule);
            daoMonitoringRuleAssigned.SaveOrUpdate(monitoringRuleAssigned);

            return rule;
        }

        /// <summary>
        /// ruleGuid may carry a suffix after '?', which is cut off before parsing. timeToRemove is
        /// passed through as a delay in minutes.
        /// </summary>
        public void RemoveRule(string ruleGuid, int timeToRemove = 0)
        {
            var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(daoTransaction);
            var daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(daoTransaction);

            var oldGuidString = Guid.Empty;
            if (!string.IsNullOrEmpty(ruleGuid))
            {
                // On an empty string or a failed parse the guid stays Guid.Empty, and the lookup
                // below still runs with it.
                Guid.TryParse(ruleGuid.Split(new [] { '?' })[0], out oldGuidString);   
            }

            var monitoringRulePoco = daoMonitoringRule.Get(oldGuidString);

            var listAgent = daoMonitoringRuleAssigned.GetAllNotRemovedFromRule(monitoringRulePoco)
                .Select(x => x.Agent).ToList();

            // Nothing is published when no agent remains assigned to the rule.
            if (listAgent.Count > 0)
            {
                PublishRemoveRule(listAgent, monitoringRulePoco, timeToRemove);
            }
        }

        /// <summary>
        /// The remove command carries only the rule's guid, hash and alert type. Any nonzero
        /// timeToRemove, negative values included, sets DateScheduled to that many minutes after
        /// local time. Zero leaves DateScheduled unset.
        /// </summary>
        public void PublishRemoveRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco, int timeToRemove)
        {
            IList<MonitorRule> monitorRulesCommand = new List<MonitorRule>();

            var task = new TaskPoco();

            monitorRulesCommand.Add(new MonitorRule {Guid = monitoringRulePoco.Guid, Md5Hash = monitoringRulePoco.Md5Hash, TypeAlert = monitoringRulePoco.TypeAlert});

            var argCommand = new CommandPoco
            {
                BinaryCommand = new MonitoringRuleCommand
                {
                    Model = new MonitoringRuleModel
                    {
                        Actions = MonitoringRuleActions.RemoveRule,
                        MonitorRules = monitorRulesCommand
                    }
                },
                CommandType = typeof(MonitoringRuleCommand).ToString(),
                Guid = Guid.NewGuid()
            };

            argCommand.BinaryCommand.WebGuid = argCommand.Guid;
            if (timeToRemove != 0)
            {
                task.DateScheduled = DateTime.Now.AddMinutes(timeToRemove);
            }
            task.Commands.Add(argCommand);

			task.Hidden = true;

            using (var publisher = new Publisher(this.daoFactory, this.daoTransaction))
            {
                publisher.PublisherType = PublisherType.Client;
                publisher.PublisherId = 0;
                publisher.PublishTask(task, agentPocos);
            }
        }
    }
}
