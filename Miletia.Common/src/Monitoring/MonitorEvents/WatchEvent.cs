/*
 * Throttles an incoming event. WatcherTick has the (sender, EventArgs) shape of a standard event
 * handler and forwards the call to WatchTick only when AuthorizedSpam is set or
 * UtilsMonitoring.GoodTimeToTick reports that the interval has elapsed since the last forwarded
 * tick. The sender and arguments are passed through unchanged. The constructor backdates lastCheck
 * by one interval, as PoolEvent does.
 */
using System;

namespace Miletia.Common.Monitoring.MonitorEvents
{
    public class WatchEvent : IWatchEvent
    {
        #region Members

        private DateTime lastCheck;

        #endregion Members

        #region Properties

        /// <summary>
        /// Private and set only in the constructor, so the interval is fixed once the object is
        /// built.
        /// </summary>
        private int CheckFrequency { get; set; }

        private MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        public bool AuthorizedSpam { get; set; }

        #endregion Properties

        public delegate void CheckHandler(object sender, EventArgs e);

        public event CheckHandler WatchTick;

        public WatchEvent(int checkFrequency, MonitorRuleFrequencyUnit frequencyUnit, bool authorizedSpam = false)
        {
            // Only an exact zero triggers the 5-second default; negative values are kept as given.
            // In the zero case AuthorizedSpam stays false whatever argument was passed.
            if (checkFrequency != 0)
            {
                CheckFrequency = checkFrequency;
                FrequencyUnit = frequencyUnit;
                AuthorizedSpam = authorizedSpam;
            }
            else
            {
                CheckFrequency = 5;
                FrequencyUnit = MonitorRuleFrequencyUnit.Second;
            }

            TimeSpan oldCheck;
            switch (frequencyUnit) {
                case MonitorRuleFrequencyUnit.Second:
                    oldCheck = new TimeSpan(0, 0, 0, -checkFrequency);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Minute:
                    oldCheck = new TimeSpan(0, 0, -checkFrequency, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Hour:
                    oldCheck = new TimeSpan(0, -checkFrequency, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Day:
                    oldCheck = new TimeSpan(-checkFrequency, 0, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Month:
                    oldCheck = new TimeSpan(-checkFrequency * 30, 0, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                case MonitorRuleFrequencyUnit.Year:
                    oldCheck = new TimeSpan(-checkFrequency * 365, 0, 0, 0);
                    lastCheck = DateTime.Now.Add(oldCheck);
                    break;
                default:
                    lastCheck = DateTime.Now;
                    break;
            }
        }

        public void WatcherTick(object sender, EventArgs eventArgs)
        {
            var current = DateTime.Now;

            // The non-short-circuit | means GoodTimeToTick is evaluated even when AuthorizedSpam
            // is already true.
            if (AuthorizedSpam |
                UtilsMonitoring.GoodTimeToTick(current, FrequencyUnit, CheckFrequency, lastCheck))
            {
                if (WatchTick != null)
                {
                    // lastCheck moves only when a subscriber exists, so with no handler attached
                    // the next call sees the same elapsed time.
                    lastCheck = current;
                    WatchTick(sender, eventArgs);
                }
            }
        }
    }
}
