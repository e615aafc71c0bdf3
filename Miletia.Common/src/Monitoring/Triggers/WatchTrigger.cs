/*
 * Base for event-driven triggers. It stores the rule's check frequency and unit for subclasses,
 * and OnWatchEvent passes a detected event to OnTriggerTick, which queues the condition evaluation
 * on the thread pool. StartTrigger and StopTrigger remain abstract here.
 */
using Miletia.Common.Agent;
using Miletia.Common.Models;

namespace Miletia.Common.Monitoring.Triggers
{
    public abstract class WatchTrigger : MonitorTrigger
    {
        #region Properties

        protected int CheckFrequency { get; set; }
        protected MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        #endregion Properties

        #region Constructor

        protected WatchTrigger()
        {
        }

        protected WatchTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
            IExecutor agentService) : base(monitorRule, conditionTrigger, agentService)
        {
            CheckFrequency = monitorRule.CheckFrequency;
            FrequencyUnit = monitorRule.FrequencyUnit;
        }

        #endregion Constructor

        protected void OnWatchEvent()
        {
            OnTriggerTick();
        }
    }
}
