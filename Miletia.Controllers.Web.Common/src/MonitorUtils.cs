/*
 * Keeps one performance monitoring rule per agent and watched property, and sends hidden add-rule
 * or remove-rule tasks to agents through the scheduling publisher. Before choosing a rule,
 * manageStartRule scans the agent's pending monitoring-rule tasks. When an add task and a remove
 * task carry the same rule GUIDs in the same order, it marks both obsolete so the pair cancels
 * out. It then reuses a stored rule that is not removed and started less than the given number of
 * minutes ago. Otherwise it publishes removal of every stored matching rule, then creates, stores,
 * assigns and publishes a new one. All DAOs and the publisher are built from one DaoFactory with
 * the transaction passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Controllers.Web.Common
{
    public class MonitorUtils
    {
        /// <summary>
        /// Handed to every DAO and to each publisher created here; no method in this class commits
        /// or rolls it back.
        /// </summary>
        private readonly DaoTransaction daoTransaction;
        private readonly DaoFactory daoFactory;
        /// <summary>
        /// Used with All, so a task counts as an add task only when every one of its commands is an
        /// AddRule command.
        /// </summary>
        private readonly Func<MonitoringRuleCommand, bool> isAddRuleMonitoringRuleCommand = delegate(MonitoringRuleCommand command)
        {
            return command.Model.Actions == MonitoringRuleActions.AddRule;
        };

        /// <summary>
        /// Counterpart of the AddRule predicate; each predicate is passed to Inverse to look for
        /// the opposite kind of task.
        /// </summary>
        private readonly Func<MonitoringRuleCommand, bool> isRemoveRuleMonitoringRuleCommand = delegate(MonitoringRuleCommand command)
        {
            return command.Model.Actions == MonitoringRuleActions.RemoveRule;
        };

        public MonitorUtils(DaoTransaction daoTransaction)
        {
            daoFactory = new DaoFactory();

            this.daoTransaction = daoTransaction;
        }

        /// <summary>
        /// Returns a new list, empty when tasks is null. It holds the Waiting or WaitingExecution
        /// tasks in which at least one monitoring-rule command has every rule of the given alert
        /// type, with every condition trigger on the given property. All is vacuously true, so a
        /// command with no rules, or a rule with no triggers, also qualifies. Example: with type
        /// "A", a task whose command holds one rule with a single "A" trigger is kept, but dropped
        /// if that rule also has a "B" trigger.
        /// </summary>
        private IList<TaskPoco> FilterTasksMonitoringRule(IList<TaskPoco> tasks, string type, MonitorRuleTypeAlert typeAlert = MonitorRuleTypeAlert.Performance)
        {
            var filteredTasks = new List<TaskPoco>();
            if (tasks != null)
            {
                Func<MonitorRule, bool> isPerfTypeMonitorRule = delegate(MonitorRule monitorRule)
                {
                    return monitorRule.TypeAlert == typeAlert &&
                           monitorRule.ConditionTriggers.All(c => c.PropertyTrigger == type);
                };

                // Only tasks still Waiting or WaitingExecution are filtered in. The caller's
                // query reads tasks in every state.
                Func<TaskPoco, bool> statesTaskMonitoringRuleAllowed = task =>
                                                                       task.State == TaskPoco.TaskResponseState.Waiting || task.State == TaskPoco.TaskResponseState.WaitingExecution;

                Func<MonitoringRuleCommand, bool> hasMonitorRulePerf = delegate(MonitoringRuleCommand command)
                {
                    return command.Model.MonitorRules.All(isPerfTypeMonitorRule);
                };

                foreach (var task in tasks.Where(statesTaskMonitoringRuleAllowed))
                {
                    // One passing command is enough to keep the task, even when its other commands
                    // would not pass.
                    var monitoringRulesCommand = task.GetBinaryCommands<MonitoringRuleCommand>().Count(hasMonitorRulePerf);
                    if (monitoringRulesCommand > 0)
                    {
                        filteredTasks.Add(task);                        
                    }
                }                
            }

            return filteredTasks;
        }

        /// <summary>
        /// Returns the GUID string of the rule to use for this agent and property: an existing rule
        /// still inside its window, or a freshly created one. time is that window in minutes from
        /// the rule's DateStart; alertTime and frequencyAlert are only used when a new rule is
        /// created.
        /// </summary>
        public string manageStartRule(AgentPoco agent, string type, double time, int alertTime, int frequencyAlert)
        {
            var daoTask = daoFactory.CreateDaoTask(daoTransaction);
            var daoTaskManager = daoFactory.CreateDaoTaskManager(daoTransaction);

            // Reads every task of the agent holding a MonitoringRuleCommand; filtering by state,
            // alert type and property happens afterwards.
            var waitingTasks = daoTaskManager.GetAllWithCommand<MonitoringRuleCommand>(agent);

            var waitingTasksMonitoringRule = FilterTasksMonitoringRule(waitingTasks, type);

            // The state check matters because the update methods also mark the partner task
            // obsolete. The list holds the same task objects, so a partner met later in this loop
            // is skipped.
            foreach (var task in new List<TaskPoco>(waitingTasksMonitoringRule))
            {
                if (task.State != TaskPoco.TaskResponseState.ObsoleteExecution)
                {
                    var monitoringRuleCommand = task.GetBinaryCommands<MonitoringRuleCommand>();
                    // A task mixing add and remove commands fits neither branch and is left
                    // unchanged.
                    if (monitoringRuleCommand.All(isAddRuleMonitoringRuleCommand))
                    {
                        UpdateTaskForAddRuleCommands(daoTask, task, monitoringRuleCommand, waitingTasksMonitoringRule);
                    }
                    else if (monitoringRuleCommand.All(isRemoveRuleMonitoringRuleCommand))
                    {
                        UpdateTaskForRemoveRuleCommands(daoTask, task, monitoringRuleCommand, waitingTasksMonitoringRule);
                    }
                }
            }

            // Second pass over the same tasks for MonitorRuleTypeAlert.Perf rules. Here only
            // remove tasks start a search, which still finds an add partner through Inverse.
            var waitingTasksMonitoringRulePerf = FilterTasksMonitoringRule(waitingTasks, type, MonitorRuleTypeAlert.Perf);

            foreach (var task in new List<TaskPoco>(waitingTasksMonitoringRulePerf))
            {
                if (task.State != TaskPoco.TaskResponseState.ObsoleteExecution)
                {
                    var monitoringRuleCommand = task.GetBinaryCommands<MonitoringRuleCommand>();

                    if (monitoringRuleCommand.All(isRemoveRuleMonitoringRuleCommand))
                    {
                        UpdateTaskForRemoveRuleCommands(daoTask, task, monitoringRuleCommand, waitingTasksMonitoringRulePerf);
                    }
                }
            }

            var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(daoTransaction);
            var alertList = daoMonitoringRule.GetAllPerfRuleFromAgent(agent);
            // Keeps stored rules whose condition triggers all watch this property; a rule with no
            // triggers also passes.
            var matchingRules = alertList.Where(rule => rule.ConditionTriggers.All(x => x.Property == type)).ToList();
            MonitoringRulePoco monitoringRule = null;
            if (matchingRules.Count > 0)
            {
                // Worked example: with time 10 and DateStart 09:55, a check at 10:00 compares
                // 10:05 against 10:00 and reuses the rule; at 10:06 it is no longer chosen.
                monitoringRule = matchingRules.FirstOrDefault(x => x.DateStart.AddMinutes(time).CompareTo(DateTime.Now) > 0 && !x.Removed);
                if (monitoringRule == null)
                {
                    // No rule is current, so removal is published for each matching rule, removed
                    // or expired, before a replacement is made. RemoveRule sends nothing for a
                    // rule with no assignment left that is not removed.
                    foreach (var matchingRule in matchingRules)
                    {
                        RemoveRule(matchingRule.Guid.ToString());                        
                    }
                }
            }

            // Reached when no stored rule matched or none was current. The new rule is saved by
            // CreateRuleMonitoring and then sent to this agent only.
            if (monitoringRule == null)
            {
                var agents = new List<AgentPoco>{agent};
                monitoringRule = CreateRuleMonitoring(agent, type, alertTime, frequencyAlert);
                PublishAddRule(agents, monitoringRule);
            }

            // monitoringRule is never null here, because a new rule is created and published whenever
            // no valid one was found.
            return monitoringRule.Guid.ToString();            
        }

        /// <summary>
        /// Returns false when the task's commands do not all satisfy the predicate. When they all
        /// do, returns true only if the GUIDs they carry equal the given ones. SequenceEqual
        /// is order-sensitive, so the same GUIDs in another order count as different.
        /// </summary>
        private bool Inverse(TaskPoco task, IList<Guid> guids,Func<MonitoringRuleCommand, bool> predicate)
        {
            var commands =  task.GetBinaryCommands<MonitoringRuleCommand>();
            if (commands.All(predicate))
            {
                return
                    commands.SelectMany(c => c.Model.MonitorRules.Select(m => m.Guid)).
                        SequenceEqual(guids);
            }
            return false;
        }

        /// <summary>
        /// Looks in the same list for a pending remove task carrying exactly this add task's rule
        /// GUIDs in the same order. If one is found, both tasks are marked ObsoleteExecution and
        /// saved, so neither runs. The first match wins; without one, nothing changes.
        /// </summary>
        private void UpdateTaskForAddRuleCommands(DaoTask daoTask, TaskPoco task, IList<MonitoringRuleCommand> monitoringRuleCommands,
            IList<TaskPoco> waitingTasksMonitoringRule)
        {
            // Flattens the rule GUIDs across the task's commands in command order, which is the
            // order Inverse compares against.
            var guidsToSetObsolete = monitoringRuleCommands.SelectMany(x => x.Model.MonitorRules.Select(m => m.Guid)).ToList();

            var previousTask = waitingTasksMonitoringRule.FirstOrDefault(x => Inverse(x, guidsToSetObsolete, isRemoveRuleMonitoringRuleCommand));

            if (previousTask != null)
            {
                task.State = TaskPoco.TaskResponseState.ObsoleteExecution;
                previousTask.State = TaskPoco.TaskResponseState.ObsoleteExecution;

                daoTask.SaveOrUpdate(task);
                daoTask.SaveOrUpdate(previousTask);
            }
        }

        /// <summary>
        /// Mirror of the add case: it pairs a remove task with an add task carrying the same GUID
        /// sequence and saves both as obsolete.
        /// </summary>
        private void UpdateTaskForRemoveRuleCommands(DaoTask daoTask, TaskPoco task, IList<MonitoringRuleCommand> monitoringRuleCommands,
            IList<TaskPoco> waitingTasksMonitoringRule)
        {
            var guidsToSetObsolete = monitoringRuleCommands.SelectMany(x => x.Model.MonitorRules.Select(m => m.Guid)).ToList();
            var previousTask = waitingTasksMonitoringRule.FirstOrDefault(x => Inverse(x, guidsToSetObsolete, isAddRuleMonitoringRuleCommand));

            if (previousTask != null)
            {
                task.State = TaskPoco.TaskResponseState.ObsoleteExecution;
                previousTask.State = TaskPoco.TaskResponseState.ObsoleteExecution;

                daoTask.SaveOrUpdate(task);
                daoTask.SaveOrUpdate(previousTask);
            }
        }

        /// <summary>
        /// Sends one hidden task with a single AddRule command describing the given rule to every
        /// listed agent. Condition triggers flagged Removed are left out of the sent rule.
        /// </summary>
        private void PublishAddRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco)
        {
            IList<MonitorRule> monitorRules = new List<MonitorRule>();           
            var taskMonitoringRule = new TaskPoco();
            IList<ConditionTrigger> listCond = new List<ConditionTrigger>();
            foreach (var conditionTrigger in monitoringRulePoco.ConditionTriggers.Where(x => !x.Removed))
            {
                var cond = new ConditionTrigger()
                {
                    Guid = conditionTrigger.Guid, 
                    OperatorTrigger = conditionTrigger.Operator, 
                    ParamsTrigger = conditionTrigger.Params, 
                    PropertyTrigger = conditionTrigger.Property, 
                    ValueTrigger = conditionTrigger.Value,
                    InvertTrigger = conditionTrigger.Invert,
                    NbOfCheckingTrigger = conditionTrigger.NbOfCheckingTrigger
                };
                listCond.Add(cond);
            }

            monitorRules.Add(
                new MonitorRule {
                    Name = monitoringRulePoco.Name, 
                    Enable = monitoringRulePoco.Enabled, 
                    ConditionTriggers = listCond, 
                    Guid = monitoringRulePoco.Guid, 
                    CheckFrequency = monitoringRulePoco.FrequencyValue, 
                    FrequencyUnit = monitoringRulePoco.FrequencyUnit, 
                    TypeAlert = monitoringRulePoco.TypeAlert,
                    Md5Hash = monitoringRulePoco.Md5Hash});

            var command = new CommandPoco
                                    {
                                        BinaryCommand = new MonitoringRuleCommand()
                                        {
                                            Model = new MonitoringRuleModel
                                                        {
                                                            Actions = MonitoringRuleActions.AddRule,
                                                            MonitorRules = monitorRules
                                                        }
                                           },
                                        CommandType =
                                            typeof (MonitoringRuleCommand).
                                            ToString(),
                                        Guid = Guid.NewGuid(),
                                    };
            // The binary command carries its wrapping command's GUID as WebGuid. This is set after
            // construction because that GUID is generated inside the initializer.
            command.BinaryCommand.WebGuid = command.Guid;
            taskMonitoringRule.Commands.Add(command);
            taskMonitoringRule.Hidden = true;
            // Published as an automatic-policy task with publisher id 0, through the same factory
            // and transaction as the rest of the class.
            new Miletia.SchedulingEngine.Publisher(daoFactory, daoTransaction)
                {
                    PublisherType =
                        Miletia.Manager.Common.Domain.Tasks.PublisherType
                        .AutomaticPolicy,
                    PublisherId = 0
                }.PublishTask(taskMonitoringRule, agentPocos);            
        }

        /// <summary>
        /// Builds, stores and assigns to the agent a new enabled Performance rule with one
        /// condition trigger on the given property and NbOfCheckingTrigger 1. alertTime becomes the
        /// frequency value, and frequencyAlert is cast to the frequency unit enum without a check.
        /// DateStart is set to now, which opens the reuse window that manageStartRule tests.
        /// </summary>
        public MonitoringRulePoco CreateRuleMonitoring(AgentPoco agent, string type, int alertTime, int frequencyAlert)
        {
            var monitoringRuleAssignedDao = daoFactory.CreateDaoMonitoringRuleAssigned(daoTransaction);
            var monitoringRuleDao = daoFactory.CreateDaoMonitoringRule(daoTransaction);
            var monitoringRulePoco = new MonitoringRulePoco()
                                         {
                                             Guid = Guid.NewGuid(),
                                             Name = "Device Performance Rule",
                                             Enabled = true,
                                             DateStart = DateTime.Now,
                                             TypeAlert = MonitorRuleTypeAlert.Performance,
                                             FrequencyUnit = (Miletia.Common.Monitoring.MonitorRuleFrequencyUnit)frequencyAlert,
                                             FrequencyValue = alertTime,
                                         };

            var cond = new ConditionTriggerPoco()
                           {
                               Property = type,
                               Guid = Guid.NewGuid(),
                               NbOfCheckingTrigger = 1,
                           };

            monitoringRulePoco.ConditionTriggers.Add(cond);
            // The hash is computed after the trigger is added and before saving, so it covers the
            // trigger and the generated GUIDs. Both publish methods send it along with the rule.
            monitoringRulePoco.Md5Hash = Utils.GetMD5Hash(Utils.ObjectToByteArray(monitoringRulePoco));
            monitoringRuleDao.SaveOrUpdate(monitoringRulePoco);

            // This assignment links the rule to the agent; RemoveRule later finds the agents to
            // notify through such assignments.
            var monitoringRuleAssigned = new Miletia.Manager.Common.Domain.Monitoring.MonitoringRuleAssignedPoco(agent, monitoringRulePoco);

            monitoringRuleAssignedDao.SaveOrUpdate(monitoringRuleAssigned);
            
            return monitoringRulePoco;
        }

        /// <summary>
        /// Publishes removal of the rule to every agent it is still assigned to, through
        /// assignments not marked removed; with none, nothing is sent. The stored rule itself is
        /// not changed here. A nonzero timeToRemove delays the task by that many minutes, while 0
        /// leaves DateScheduled unset.
        /// </summary>
        public void RemoveRule(string ruleGuid, int timeToRemove = 0)
        {
            var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(daoTransaction);
            var daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(daoTransaction);
            var monitoringRulePoco = daoMonitoringRule.Get(WebUtils.ConvertToGuid(ruleGuid));                        
            var monitoringRulesAssignedPoco = daoMonitoringRuleAssigned.GetAllNotRemovedFromRule(monitoringRulePoco);
            var agents = monitoringRulesAssignedPoco.Select(x => x.Agent).ToList();

            if (agents.Count > 0)
            {
                PublishRemoveRule(agents, monitoringRulePoco, timeToRemove);
            }
        }

        private void PublishRemoveRule(List<AgentPoco> agentPocos, MonitoringRulePoco monitoringRulePoco, int timeToRemove)
        {
            IList<MonitorRule> monitorRules = new List<MonitorRule>();
            var taskMonitoringRule = new TaskPoco();
            
                // The remove command identifies the rule only by GUID, hash and alert type; its
                // other fields keep their defaults.
                monitorRules.Add(
                    new MonitorRule
                    {                        
                        Guid = monitoringRulePoco.Guid,
                        Md5Hash = monitoringRulePoco.Md5Hash,
                        TypeAlert = monitoringRulePoco.TypeAlert,                        
                    });
            var command = new CommandPoco
            {
                BinaryCommand = new MonitoringRuleCommand()
                {
                    Model = new MonitoringRuleModel
                    {
                        Actions = MonitoringRuleActions.RemoveRule,
                        MonitorRules = monitorRules
                    }
                },
                CommandType =
                    typeof(MonitoringRuleCommand).
                    ToString(),
                Guid = Guid.NewGuid(),
            };
            command.BinaryCommand.WebGuid = command.Guid;
            // Example: timeToRemove 30 at 10:00 schedules the task for 10:30.
            if (timeToRemove != 0)
            {                
                taskMonitoringRule.DateScheduled = DateTime.Now.AddMinutes(timeToRemove);
            }
            taskMonitoringRule.Commands.Add(command);
            taskMonitoringRule.Hidden = true;
            new Miletia.SchedulingEngine.Publisher(daoFactory, daoTransaction)
            {
                PublisherType =
                    Miletia.Manager.Common.Domain.Tasks.PublisherType
                    .AutomaticPolicy,
                PublisherId = 0
            }.PublishTask(taskMonitoringRule, agentPocos);
        }
    }
}
