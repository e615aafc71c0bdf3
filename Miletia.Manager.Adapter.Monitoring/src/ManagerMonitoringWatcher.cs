/*
 * Abstract base for event-driven manager triggers. StartTrigger calls
 * InitializeAgentAlertWatching, which creates a WatchEvent from the rule's CheckFrequency and
 * FrequencyUnit and routes its WatchTick to the subclass's watcher_Event. Subclasses extend that
 * method to hook a manager event onto watchEvent.WatcherTick, so an incoming event flows through
 * WatchEvent into watcher_Event. The handler builds a result with GetAlertResult, fills its
 * Values, and passes it to AddTriggerResult, which stores it in MonitorEngine and then raises
 * OnWatchEvent. watchEvent exists only after StartTrigger, so subclass StopTrigger methods depend
 * on StartTrigger having run first.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Adapter.Common.Monitoring;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Models.Common;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Command;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Monitoring;


namespace Miletia.Manager.Adapter.Monitoring
{
    public abstract class ManagerMonitoringWatcher : WatchTrigger, IManagerMonitorTrigger
    {
        /// <summary>
        /// Null until StartTrigger runs InitializeAgentAlertWatching.
        /// </summary>
        protected WatchEvent watchEvent;

        /// <summary>
        /// Receives every WatchTick; implementations ignore event args of types they do not handle.
        /// </summary>
        protected abstract void watcher_Event(object sender, EventArgs e);

        public abstract void ForceCheck();

        #region MonitorEvent Members

        public override System.Type EventTriggerType
        {
            get { return typeof(WatchEvent); }
        }
        
        protected override String ParamsTrigger { get; set; }
        
        #endregion

        protected ManagerMonitoringWatcher(MonitorRule monitorRule, ConditionTrigger conditionTrigger, IExecutor service)
            : base(monitorRule, conditionTrigger, service)
        {
            // Subclasses read their filter settings from ParamsTrigger; for example, the group
            // trigger reads a group name here.
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        /// <summary>
        /// With this constructor ParamsTrigger stays null, which the group trigger treats as "no
        /// filter".
        /// </summary>
        protected ManagerMonitoringWatcher() : base(){ }

        protected virtual void InitializeAgentAlertWatching()
        {
            watchEvent = new WatchEvent(CheckFrequency, FrequencyUnit, false);
            // Subclass overrides call this base version first, so watchEvent exists before they
            // attach manager events to it.
            watchEvent.WatchTick += new WatchEvent.CheckHandler(watcher_Event);
        }

        protected void AddTriggerResult(MonitoringAlertResult alertResult)
        {
            // The result is stored before OnWatchEvent is raised, so any code reacting to the
            // event already finds it in MonitorEngine.
            Miletia.Adapter.Common.MonitorEngine.MonitorEngine.AddAlertResult(ConditionTrigger.Guid, alertResult);
            OnWatchEvent();
        }

        /// <summary>
        /// Left empty because evaluation happens in watcher_Event when an event arrives.
        /// </summary>
        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
        }

        public override void StartTrigger()
        {
            InitializeAgentAlertWatching();
        }

        protected MonitoringAlertResult GetAlertResult<T>(T result)
        {
            return new MonitoringAlertResult() { ConditionTriggerGuid = ConditionTrigger.Guid, ConditionProperty = ConditionTrigger.PropertyTrigger, Result = result, Values = new MonitoringAlertResultMap() };
        }
    }
}
