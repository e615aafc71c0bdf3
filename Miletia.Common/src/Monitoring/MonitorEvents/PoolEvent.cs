/*
 * Pulse-engine observer that raises PollingTick at most once per configured interval.
 * ExecutionMethod hands PollTickForMonitoringEngine to the BaseObserver machinery, and that method
 * asks UtilsMonitoring.GoodTimeToTick whether enough time has passed since lastCheck. The
 * constructor backdates lastCheck by one full interval, so the first check already sees an
 * interval as elapsed. ForceCheck raises the event immediately and does not touch lastCheck.
 */
using System;
using Miletia.Common.PulseEngine;

namespace Miletia.Common.Monitoring.MonitorEvents
{
    public class PoolEvent : BaseObserver, IPoolEvent
    {
        #region Members

        /// <summary>
        /// Time of the last raised tick. It moves forward only when a handler is attached and the
        /// interval check passes.
        /// </summary>
        private DateTime lastCheck;

        #endregion Members

        #region Properties

        public int CheckFrequency { get; set; }
        public MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        public override int Ratio
        {
            get { return GetRatio(1); }
            set { RatioValue = value; }
        }

        protected override ExecutePulse ExecutionMethod
        {
            get { return PollTickForMonitoringEngine; }
        }

        #endregion Properties

        public delegate void CheckHandler();

        public event CheckHandler PollingTick;

        public PoolEvent(int checkFrequency, MonitorRuleFrequencyUnit frequencyUnit)
        {
            // A zero or negative frequency falls back to every 5 seconds, whatever unit was
            // passed.
            if (checkFrequency > 0)
            {
                CheckFrequency = checkFrequency;
                FrequencyUnit = frequencyUnit;
            }
            else
            {
                CheckFrequency = 5;
                FrequencyUnit = MonitorRuleFrequencyUnit.Second;
            }

            TimeSpan oldCheck;
            switch (FrequencyUnit) {
                case MonitorRuleFrequencyUnit.Second:
                    oldCheck = new TimeSpan(0, 0, 0, -CheckFrequency);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Minute:
                    oldCheck = new TimeSpan(0, 0, -CheckFrequency, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Hour:
                    oldCheck = new TimeSpan(0, -CheckFrequency, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Day:
                    oldCheck = new TimeSpan(-CheckFrequency, 0, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                // Months and years are approximated as 30 and 365 days. Example: a frequency of 2
                // in Month backdates lastCheck by 60 days.
                case MonitorRuleFrequencyUnit.Month:
                    oldCheck = new TimeSpan((-CheckFrequency * 30), 0, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Year:
                    oldCheck = new TimeSpan((-CheckFrequency * 365), 0, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                // Units without a case get no backdating, so lastCheck starts at the current time.
                default:
                    lastCheck = DateTime.Now;
                    break;
            }
        }

        public void ForceCheck()
        {
            if (PollingTick != null)
            {
                PollingTick();
            }
        }

        public bool PollTickForMonitoringEngine()
        {
            var current = DateTime.Now;
            var result = UtilsMonitoring.GoodTimeToTick(current, FrequencyUnit, CheckFrequency, lastCheck);

            // With no subscriber, the method still returns the check result but leaves lastCheck
            // unchanged, so the next call sees the same elapsed time.
            if (result && (PollingTick != null))
            {
                lastCheck = current;
                PollingTick();
            }

            return result;
        }
    }
}
