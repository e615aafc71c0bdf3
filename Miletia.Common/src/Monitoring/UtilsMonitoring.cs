using System;

namespace Miletia.Common.Monitoring
{
    public static class UtilsMonitoring
    {
        /// <summary>
        /// True once the time since lastCheck reaches checkFrequency units; months count as 30 days
        /// and years as 365, e.g. 2 months tick after 60 days; an unknown unit never ticks.
        /// </summary>
        public static bool GoodTimeToTick(DateTime now, MonitorRuleFrequencyUnit frequencyUnit, int checkFrequency, DateTime lastCheck)
        {
            var tick = false;

            // A lastCheck in the future gives a negative span, so nothing ticks until now passes
            // it.
            var span = now - lastCheck;
            switch (frequencyUnit)
            {
                case MonitorRuleFrequencyUnit.Second:
                    if (span.TotalSeconds >= checkFrequency)
                    {
                        tick = true;
                    }
                    break;
                case MonitorRuleFrequencyUnit.Minute:
                    if (span.TotalMinutes >= checkFrequency)
                    {
                        tick = true;
                    }
                    break;
                case MonitorRuleFrequencyUnit.Hour:
                    if (span.TotalHours >= checkFrequency)
                    {
                        tick = true;
                    }
                    break;
                case MonitorRuleFrequencyUnit.Day:
                    if (span.TotalDays >= checkFrequency)
                    {
                        tick = true;
                    }
                    break;
                case MonitorRuleFrequencyUnit.Month:
                    if (span.TotalDays >= checkFrequency * 30)
                    {
                        tick = true;
                    }
                    break;
                case MonitorRuleFrequencyUnit.Year:
                    if (span.TotalDays >= checkFrequency * 365)
                    {
                        tick = true;
                    }
                    break;
            }

            return tick;
        }
    }
}
