/*
 * Runs monitor rules that were handed over as ActionerThread objects, once per pulse of the engine
 * that calls ExecutionMethod. AddActionerThread stores each thread under its rule's Guid.
 * ProceedMonitoringAgentCheck holds the same collection lock and either asks the agent to remove
 * an expired rule, or evaluates the rule and, on success, sends a monitoring response built from
 * stored alert results and runs the rule's task commands. Every thread visited in a pass is then
 * dropped, so each added thread is processed in a single pass. One shared instance is obtained
 * through GetInstance.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.PulseEngine;
using Miletia.Common.Monitoring;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Models.Common;
using Miletia.Common.Agent;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Common.MonitorEngine
{
    /// <summary>
    /// Classe ActionnerQueueObserver.
    /// </summary>
    public class ActionnerQueueObserver : BaseObserver
    {
        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <param name="agentService">The agent service.</param>
        /// <returns>The ActionnerQueueObserver instance</returns>
        public static ActionnerQueueObserver GetInstance(IExecutor agentService)
        {
            // The check and the creation both happen inside lockInstance, so concurrent first
            // calls create only one observer; later calls return that observer and ignore their
            // agentService argument.
            lock (lockInstance)
            {
                if (instance == null)
                {
                    instance = new ActionnerQueueObserver(agentService);
                }
            }

            return instance;
        }
        #region Attributes

        /// <summary>
        /// The instance of queue observer.
        /// </summary>
        protected static ActionnerQueueObserver instance;

        /// <summary>
        /// The list of actionerThreads
        /// </summary>
        private readonly Dictionary<Guid, ActionerThread> actionerThreads = new Dictionary<Guid, ActionerThread>();

        /// <summary>
        /// The list of actionerThreads to remove
        /// </summary>
        private readonly Dictionary<Guid, ActionerThread> actionerThreadsToRemove = new Dictionary<Guid, ActionerThread>();

        /// <summary>
        /// The object lock for action method
        /// </summary>
        protected static readonly object lockInstance = new object();

        /// <summary>
        /// The object lock for Monitoring collection
        /// </summary>
        private static readonly object lockCollection = new object();

        /// <summary>
        /// The agent service.
        /// </summary>
        protected readonly IExecutor agentService;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the ratio.
        /// </summary>
        /// <returns>The ratio.</returns>
        /// <value>The ratio.</value>
        public override int Ratio
        {
            get
            {
                // The getter returns GetRatio(6) and does not read RatioValue directly; the value
                // stored by the setter matters only if GetRatio uses it.
                return GetRatio(6);
            }

            set
            {
                RatioValue = value;
            }
        }

        /// <summary>
        /// Gets the execution method.
        /// </summary>
        /// <value>
        /// The execution method.
        /// </value>
        protected override ExecutePulse ExecutionMethod
        {
            // The pulse engine invokes this delegate; ProceedMonitoringAgentCheck always returns
            // true.
            get { return ProceedMonitoringAgentCheck; }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ActionnerQueueObserver"/> class.
        /// </summary>
        /// <param name="service">The service.</param>
        protected ActionnerQueueObserver(IExecutor service)
        {
            this.agentService = service;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Adds the monitor thead.
        /// </summary>
        /// <param name="actionerThread">The actioner thread.</param>
        public void AddActionerThread(ActionerThread actionerThread)
        {
            lock (lockCollection)
            {
                // A null thread, a thread without a rule, and a second thread for a rule Guid
                // already held are all ignored silently, so the first one added for a Guid stays
                // until the next pass removes it.
                if (actionerThread != null && actionerThread.MonitorRule != null
                    && !this.actionerThreads.ContainsKey(actionerThread.MonitorRule.Guid))
                {
                    this.actionerThreads.Add(actionerThread.MonitorRule.Guid, actionerThread);
                }
            }
        }

        /// <summary>
        /// Proceeds the monitoringAgent check.
        /// </summary>
        public bool ProceedMonitoringAgentCheck()
        {
            // The lock covers the whole pass, so AddActionerThread waits until evaluation, sending
            // and removal finish, and the dictionary never changes while it is being enumerated.
            lock (lockCollection)
            {
                foreach (var actionerThread in this.actionerThreads)
                {
                    // Non-conformity alerts skip Evaluate and always report, which is why
                    // GetSuccessConditionsResults reads every trigger for them instead of
                    // ConditionTriggersSuccess.
                    bool ignoreEvaluate = actionerThread.Value.MonitorRule.TypeAlert == MonitorRuleTypeAlert.NonConformityAlert;

                    // An expired rule is not evaluated; the agent is only told to remove it.
                    if (actionerThread.Value.CheckExpiryDateOfRule())
                    {
                        // Remove rule on the Agent
                        var monitoringCommand = new MonitoringRuleCommand();
                        monitoringCommand.Model = new MonitoringRuleModel()
                        {
                            Actions = MonitoringRuleActions.RemoveRule,
                            MonitorRules = new List<MonitorRule>() { actionerThread.Value.MonitorRule }
                        };

                        // Execute the remove command
                        this.agentService.ExecuteCommand(monitoringCommand);
                    }
                    else
                    {
                        // For the other alert types Evaluate must run before
                        // GetSuccessConditionsResults, because it refills the
                        // ConditionTriggersSuccess list that the results are drawn from.
                        if (ignoreEvaluate || actionerThread.Value.Evaluate())
                        {
                            IList<MonitoringAlertResult> conditionResults = this.GetSuccessConditionsResults(actionerThread);

                            // DateAlert is UTC, while the response Date below is local time.
                            var data = new ModelMonitoring
                            {
                                MonitorRuleGuid = actionerThread.Value.MonitorRule.Guid,
                                DateAlert = DateTime.Now.ToUniversalTime(),
                                ConditionResults = conditionResults
                            };

                            // Create command response
                            var responseCommand = new CommandResponse
                            {
                                Date = DateTime.Now,
                                ResponseValue = data,
                                WebGuid = actionerThread.Value.MonitorRule.Guid,
                            };

                            // Send command response
                            this.agentService.SendCommandResponseMonitoring(responseCommand);

                            // Task commands run only after the response has been sent, and only
                            // when the rule has a task.
                            if (actionerThread.Value.MonitorRule.Task != null)
                            {
                                this.ExecuteCommand(actionerThread.Value.MonitorRule, data);
                            }
                        }
                    }

                    // This is reached for expired, failed and successful rules alike, so every
                    // entry is removed after this pass. Removal is deferred to the second loop
                    // because removing entries from actionerThreads inside this foreach would
                    // invalidate its enumerator.
                    if (!this.actionerThreadsToRemove.ContainsKey(actionerThread.Key))
                    {
                        this.actionerThreadsToRemove.Add(actionerThread.Key, actionerThread.Value);
                    }
                }

                foreach (KeyValuePair<Guid, ActionerThread> actionerThread in this.actionerThreadsToRemove)
                {
                    if (this.actionerThreads.ContainsKey(actionerThread.Key))
                    {
                        this.actionerThreads.Remove(actionerThread.Key);
                    }
                }

                if (this.actionerThreadsToRemove.Count > 0)
                {
                    // Clearing leaves the removal list empty for the next pass.
                    this.actionerThreadsToRemove.Clear();
                }
            }

            return true;
        }

        /// <summary>
        /// Executes the commands.
        /// </summary>
        /// <param name="monitorRule">The monitor rule.</param>
        /// <param name="model">The model.</param>
        protected virtual void ExecuteCommand(MonitorRule monitorRule, ModelMonitoring model)
        {
            // Without an agent service, none of the task commands run.
            if (this.agentService == null)
            {
                return;
            }

            foreach (var genericCommand in monitorRule.Task.Commands)
            {
                // Null entries, and commands whose Clone returns null, are skipped.
                var command = genericCommand == null ? null : genericCommand.Clone();
               
                if (command == null)
                    continue;

                if (command is ICommandTransfer<IModelTransfer>) {
                    var commandTransfer = (ICommandTransfer<IModelTransfer>)command;

                    // A transfer command without a path gets one that points at the manager's
                    // download handler for its resource id; if no manager handler URL is
                    // configured, the path stays empty.
                    if (string.IsNullOrWhiteSpace(commandTransfer.Model.Path)) { 
                        var url = agentService.AgentConfiguration?.ManagerHandlerURL;
                        if (url != null) {
                            // UriBuilder keeps the scheme, host and port of the configured URL and
                            // replaces only its path; for example, resource id 42 gives the path
                            // /download/-2/-1/42 on that host.
                            var builder = new UriBuilder(url) { Path = $"/download/-2/-1/{commandTransfer.Model.RessourceId}" };
                            commandTransfer.Model.Path = builder.ToString();
                            // OverwriteFile is set to false only when the path is generated here.
                            commandTransfer.Model.OverwriteFile = false;
                        }
                    }
                }

                this.agentService.ExecuteCommand(command);
            }
        }

        /// <summary>
        /// Gets the success conditions results.
        /// </summary>
        /// <param name="actionerThread">The actioner thread.</param>
        /// <returns>The success conditions results.</returns>
        private IList<MonitoringAlertResult> GetSuccessConditionsResults(KeyValuePair<Guid, ActionerThread> actionerThread)
        {
            IList<MonitoringAlertResult> conditionResults = new List<MonitoringAlertResult>();

            ActionerThread thread = actionerThread.Value;

            // If it's a non conformity alert, we get all results even if they aren't successful
            if (thread.MonitorRule.TypeAlert == MonitorRuleTypeAlert.NonConformityAlert)
            {
                // Null triggers, and triggers with no stored alert result, are left out, so the
                // list can be shorter than ConditionTriggers.
                foreach (var trigger in thread.MonitorRule.ConditionTriggers)
                {
                    if (trigger != null)
                    {
                        MonitoringAlertResult result = MonitorEngine.GetAlertResult(trigger.Guid);
                        if (result != null)
                            conditionResults.Add(result);
                    }
                }
            }
            else
            {
                // If it's a conformity alert, we get only successful results
                foreach (var guidTrigger in thread.ConditionTriggersSuccess)
                {
                    // These Guids were collected by the most recent Evaluate call on this thread.
                    MonitoringAlertResult result = MonitorEngine.GetAlertResult(guidTrigger);
                    if (result != null)
                        conditionResults.Add(result);
                }
            }

            return conditionResults;
        }
        #endregion
    }
}
