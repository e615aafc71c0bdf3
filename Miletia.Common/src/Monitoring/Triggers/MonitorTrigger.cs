/*
 * Base for monitoring triggers tied to one condition of a rule. A subclass detects an occurrence
 * and calls OnTriggerTick, which queues ExecuteConditions on the thread pool. That method runs the
 * subclass's ExecuteConditionTrigger, logs any exception it throws, and then raises TriggerTick
 * with the trigger itself as the argument. Subclasses also supply StartTrigger and StopTrigger.
 */
using System;
using System.Threading;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Monitoring.Triggers
{
    [Serializable]
    public abstract class MonitorTrigger
    {
        /// <summary>
        /// Marked NonSerialized, so a deserialized trigger has no executor until one is assigned.
        /// </summary>
        [NonSerialized]
        protected IExecutor agentService;
        protected readonly ILogger _logger;

        /// <summary>
        /// The field: target keeps the event's delegate list out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event TriggerHandler TriggerTick;

        #region Propriétés

        public Guid Guid { get; set; }
        public Guid MonitorRuleGuid { get; set; }
        public ConditionTrigger ConditionTrigger { get; set; }

        protected abstract string ParamsTrigger { get; set; }

        public delegate void TriggerHandler(MonitorTrigger monitorTrigger);

        public abstract Type EventTriggerType { get; }

        #endregion Propriétés

        protected MonitorTrigger()
        {
            _logger = Logger.GetLogger(this, "MonitoringLogger");
        }

        protected MonitorTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor agentService) : this()
        {
            // The trigger takes its Guid from its condition, so the trigger and the condition
            // share one identity.
            Guid = conditionTrigger.Guid;
            MonitorRuleGuid = monitorRule.Guid;
            ConditionTrigger = conditionTrigger;
            this.agentService = agentService;
        }

        protected void OnTriggerTick()
        {
            _logger.Debug("Start ExecuteConditions on monitor trigger : {0}", GetType().Name);
            // Queuing returns at once, so ticks that overlap can evaluate conditions at the same
            // time on different threads.
            ThreadPool.QueueUserWorkItem(ExecuteConditions);
        }

        private void ExecuteConditions(Object state)
        {
            Utils.Utils.SetThreadName("Trigger: " + ConditionTrigger.PropertyTrigger);
            _logger.Info("### BEGIN - Execute condition trigger : {0} ###", ConditionTrigger.PropertyTrigger);

            try
            {
                ExecuteConditionTrigger(ConditionTrigger);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            _logger.Info("### END - Execute condition trigger : {0} ###", ConditionTrigger.PropertyTrigger);

            // TriggerTick fires even when ExecuteConditionTrigger threw, because that exception is
            // caught above.
            if (TriggerTick != null)
            {
                TriggerTick(this);
            }
        }

        protected abstract void ExecuteConditionTrigger(ConditionTrigger conditionTrigger);

        public abstract void StopTrigger();

        public abstract void StartTrigger();
    }
}
