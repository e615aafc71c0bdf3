/*
 * Base for polled triggers. The constructor builds a PoolEvent from the rule's check frequency,
 * subscribes OnTriggerTick to it and attaches it to the agent pulse engine, so each due pulse
 * queues a condition evaluation. StopTrigger unsubscribes the handler and detaches the event, and
 * StartTrigger does nothing because polling begins at construction. Helpers convert a frequency to
 * milliseconds for a timer, compute a timeout just under the polling interval, and wrap a result
 * into a MonitoringAlertResult for the condition.
 */
using System.Collections.Generic;
using System.Timers;
using Miletia.Common.Agent;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Models;
using Miletia.Engine.Pulse;

namespace Miletia.Common.Monitoring.Triggers
{
    public abstract class PoolTrigger : MonitorTrigger
    {
        #region Member

        protected readonly object lockInstance = new object();

        private PoolEvent poolEvent;
        protected List<ResultValue> ResultTrigger;
        protected int RunningTimes;
        protected Timer TimerExecuter;

        #endregion Member

        #region Properties

        protected int CheckFrequency { get; set; }
        protected MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        private Miletia.Engine.Pulse.PulseEngine AgentPulseEngine { get; set; }

        protected double IntervalForTriggerTimer { get; set; }

        #endregion Properties

        #region Constructor

        protected PoolTrigger()
        {
        }

        protected PoolTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
            Miletia.Engine.Pulse.PulseEngine agentPulseEngine, IExecutor agentService) : base(monitorRule, conditionTrigger, agentService)
        {
            // Polling follows the rule's frequency, while IntervalForTriggerTimer follows the
            // condition's own frequency, and the two can differ.
            CheckFrequency = monitorRule.CheckFrequency;
            FrequencyUnit = monitorRule.FrequencyUnit;

            AgentPulseEngine = agentPulseEngine;
            IntervalForTriggerTimer = GetInterval(conditionTrigger.FrequencyUnit, conditionTrigger.CheckFrequency);

            ConditionTrigger = conditionTrigger;

            // Must run after AgentPulseEngine is assigned; a null engine makes the Attach call
            // throw a NullReferenceException.
            InitializePoolTrigger();
        }

        private void InitializePoolTrigger()
        {
            poolEvent = new PoolEvent(CheckFrequency, FrequencyUnit);
            poolEvent.PollingTick += OnTriggerTick;
            AgentPulseEngine.Attach(poolEvent);
        }

        #endregion Constructor

        /// <summary>
        /// Converts a frequency to milliseconds. Units without a case, such as Month and Year,
        /// return the frequency unchanged. Example: 3 in Minute gives 3 * 60 * 1000 = 180000.
        /// </summary>
        protected double GetInterval(MonitorRuleFrequencyUnit frequencyUnitTrigger, int frequency)
        {
            double result = frequency;

            switch (frequencyUnitTrigger)
            {
                case MonitorRuleFrequencyUnit.Second:
                    result = frequency * 1000;
                    break;

                case MonitorRuleFrequencyUnit.Minute:
                    result = frequency * 60 * 1000;
                    break;

                case MonitorRuleFrequencyUnit.Hour:
                    result = frequency * 60 * 60 * 1000;
                    break;

                case MonitorRuleFrequencyUnit.Day:
                    result = frequency * 24 * 60 * 60 * 1000;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Values starts as an empty map for subclasses to fill.
        /// </summary>
        protected MonitoringAlertResult GetAlertResult(object result)
        {
            var alert = new MonitoringAlertResult
            {
                ConditionTriggerGuid = ConditionTrigger.Guid,
                ConditionProperty = ConditionTrigger.PropertyTrigger,
                Result = result,
                Values = new MonitoringAlertResultMap()
            };

            return alert;
        }

        /// <summary>
        /// When at most one check is required, the rule's frequency decides; otherwise the
        /// condition's frequency decides. Seconds convert directly, minutes convert only up to 20,
        /// and every other case uses 20 minutes; 500 ms is then subtracted. Example: 30 in Second
        /// gives 30000 - 500 = 29500 ms, and 45 in Minute gives 1200000 - 500 = 1199500 ms.
        /// </summary>
        protected int EvaluateTimeOutTime()
        {
            int timeoutTimePool;
            var checkingCount = ConditionTrigger.NbOfCheckingTrigger;
            var frequency = ConditionTrigger.CheckFrequency;
            var defaultTime = 20 * 60000; // 20 minutes

            if (checkingCount <= 1)
            {
                switch (FrequencyUnit)
                {
                    case MonitorRuleFrequencyUnit.Second:
                        timeoutTimePool = CheckFrequency * 1000; // -> milisecond
                        break;

                    case MonitorRuleFrequencyUnit.Minute:
                        timeoutTimePool = CheckFrequency <= 20 ? CheckFrequency * 1000 * 60 : defaultTime; // min
                        break;

                    default:
                        timeoutTimePool = defaultTime;
                        break;
                }
            }
            else
            {
                switch (ConditionTrigger.FrequencyUnit)
                {
                    case MonitorRuleFrequencyUnit.Second:
                        timeoutTimePool = frequency * 1000;
                        break;

                    case MonitorRuleFrequencyUnit.Minute:
                        timeoutTimePool = frequency <= 20 ? frequency * 1000 * 60 : defaultTime; // min
                        break;

                    default:
                        timeoutTimePool = defaultTime;
                        break;
                }
            }
            timeoutTimePool -= 500;
            return timeoutTimePool;
        }

        #region Public Methodes

        /// <summary>
        /// Both steps are needed: unsubscribing alone would leave the event attached to the engine,
        /// and detaching alone would leave this trigger referenced by the event's handler.
        /// </summary>
        public sealed override void StopTrigger()
        {
            poolEvent.PollingTick -= OnTriggerTick;
            AgentPulseEngine.Detach(poolEvent);
        }

        /// <summary>
        /// Left empty because polling starts in the constructor, and sealed so that subclasses
        /// cannot add a start step.
        /// </summary>
        public sealed override void StartTrigger()
        {
        }

        #endregion Public Methodes
    }
}
