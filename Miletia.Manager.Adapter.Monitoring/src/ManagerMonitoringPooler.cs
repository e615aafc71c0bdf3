/*
 * Abstract base for poll-driven manager triggers, built on PoolTrigger with a pulse engine and an
 * executor. It copies ParamsTrigger from the condition trigger so subclasses can read their
 * configuration. ExecuteConditionTrigger is empty, so subclasses do their own checking and report
 * results through GetAlertResult and AddTriggerResult, which store each result in MonitorEngine
 * under the condition trigger's Guid. Unlike the watcher base, storing a result here raises no
 * watch event.
 */
using System;
using Miletia.Common.Monitoring;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Manager.Monitoring;
using Miletia.Engine.Pulse;
using Miletia.Common.Models;
using Miletia.Adapter.Common.MonitorEngine;

namespace Miletia.Manager.Adapter.Monitoring
{
    public abstract class ManagerMonitoringPooler : PoolTrigger, IManagerMonitorTrigger
    {
        protected PoolEvent poolEvent;

        #region IManagerMonitorTrigger Members
        public abstract void ForceCheck();
        #endregion

        public override Type EventTriggerType
        {
            get { return typeof(PoolEvent); }
        }

        protected override String ParamsTrigger { get; set; }

        protected ManagerMonitoringPooler(MonitorRule monitorRule, ConditionTrigger conditionTrigger, PulseEngine pulse, IExecutor service)
            : base(monitorRule, conditionTrigger, pulse, service)
        {
            // Subclasses read their settings from ParamsTrigger.
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        /// <summary>
        /// With this constructor ParamsTrigger stays null until something sets it.
        /// </summary>
        protected ManagerMonitoringPooler() : base() { }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger) { }

        protected void AddTriggerResult(MonitoringAlertResult alertResult)
        {
            // The result is keyed by the condition trigger's Guid, so results from different
            // conditions stay apart.
            MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alertResult);
        }

        protected MonitoringAlertResult GetAlertResult<T>(T result)
        {
            // Builds a result carrying the given value with an empty Values map for the subclass
            // to fill.
            return new MonitoringAlertResult() { ConditionTriggerGuid = ConditionTrigger.Guid, ConditionProperty = ConditionTrigger.PropertyTrigger, Result = result, Values = new MonitoringAlertResultMap() };
        }
    }
}
