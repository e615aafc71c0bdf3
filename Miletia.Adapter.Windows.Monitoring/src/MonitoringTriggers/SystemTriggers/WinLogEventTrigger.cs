/*
 * Collects Windows event-log entries through the WMI Win32_NTLogEvent class and reports them as
 * one list to the monitor engine. ExecuteConditionTrigger resets the counter and the list. With
 * more than one check, it starts a timer that calls Do every interval and reports when that timer
 * is disposed, which Do does once NbOfCheckingTrigger runs are done. With a single check, it runs
 * Do once and reports at once. Each Do asks for events generated within the last interval,
 * filtered by the pipe-separated fields of ParamsTrigger. Do and Disposed share ResultTrigger
 * under lockInstance.
 */
using System;
using System.Collections.Generic;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.SystemTriggers
{
    public class WinLogEventTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof (PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public WinLogEventTrigger()
        {
        }

        public WinLogEventTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
            AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
            ParamsTrigger = conditionTrigger.ParamsTrigger;
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            // Each execution starts from an empty list and a zero count, so entries from an
            // earlier execution are not reported again.
            RunningTimes = 0;
            ResultTrigger = new List<ResultValue>();
            if (ConditionTrigger.NbOfCheckingTrigger > 1)
            {
                TimerExecuter = new System.Timers.Timer();
                TimerExecuter.Elapsed += Do;
                TimerExecuter.Disposed += Disposed;
                // The same GetInterval value is used below as the look-back window in
                // milliseconds, so consecutive runs cover back-to-back time spans.
                TimerExecuter.Interval = GetInterval(ConditionTrigger.FrequencyUnit,
                    ConditionTrigger.CheckFrequency);
                TimerExecuter.Enabled = true;
                // The first query runs at once instead of waiting one full interval.
                Do();
            }
            else
            {
                Do();
                // No timer exists on this path, so the report is made directly after the single
                // run.
                Disposed();
            }
        }

        /// <summary>
        /// Attached to the timer's Disposed event, so it fires when Do disposes the timer after the
        /// last run and hands over all collected entries.
        /// </summary>
        private void Disposed(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                var conditionResult = GetAlertResult(ResultTrigger);
                MonitorEngine.AddAlertResult(ConditionTrigger.Guid, conditionResult);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: O'Brien becomes O\'Brien and a\b becomes a\\b.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                {
                    // Length of the look-back window in milliseconds. Multi-run uses the condition
                    // trigger's frequency, matching the timer interval; a single run uses the
                    // trigger's own frequency.
                    double timeCheck = 0;
                    if (ConditionTrigger.NbOfCheckingTrigger > 1)
                    {
                        timeCheck = GetInterval(ConditionTrigger.FrequencyUnit, ConditionTrigger.CheckFrequency);
                    }
                    else
                    {
                        timeCheck = GetInterval(FrequencyUnit, CheckFrequency);
                    }
                    // Expected fields: 0 EventCode, 1 SourceName, 2 Logfile, 3 Type. Empty fields
                    // add no filter, and fewer than four fields throws an index exception.
                    // Example: "4625||Security|" adds EventCode='4625' and Logfile='Security'.
                    var myParams = ParamsTrigger.Split('|');
                    var query = "Win32_NTLogEvent where TimeGenerated >= '{0}.000000-000'";
                    // WMI datetimes are yyyyMMddHHmmss, a fraction and a UTC offset in minutes;
                    // the offset of zero matches the UtcNow-based start, so a 60000 ms window asks
                    // for events from the last minute.
                    var callWmi = string.Format(query, (DateTime.UtcNow.AddMilliseconds(-timeCheck)).ToString("yyyyMMddHHmmss"));
                    if (!string.IsNullOrEmpty(myParams[2]))
                        callWmi += string.Format(" and Logfile='{0}'", EscapeWql(myParams[2]));
                    if (!string.IsNullOrEmpty(myParams[0]))
                        callWmi += string.Format(" and EventCode='{0}'", EscapeWql(myParams[0]));
                    if (!string.IsNullOrEmpty(myParams[1]))
                        callWmi += string.Format(" and SourceName='{0}'", EscapeWql(myParams[1]));
                    if (!string.IsNullOrEmpty(myParams[3]))
                        callWmi += string.Format(" and Type='{0}'", EscapeWql(myParams[3]));
                    var myResult = UtilsWMI.GetWmiObject(callWmi);
                    foreach (var objectResult in myResult)
                    {
                        string log_message = string.Empty;
                        var log_date = new DateTime();
                        // The message reads "Type SourceName EventCode CategoryName", then a line
                        // break and the event text; missing properties are left out.
                        if (objectResult.ContainsKey("Type"))
                            log_message = string.Format("{0} ", objectResult["Type"]);
                        if (objectResult.ContainsKey("SourceName"))
                            log_message += string.Format("{0} ", objectResult["SourceName"]);
                        if (objectResult.ContainsKey("EventCode"))
                            log_message += string.Format("{0} ", objectResult["EventCode"]);
                        if (objectResult.ContainsKey("CategoryName"))
                            log_message += string.Format("{0}", objectResult["CategoryName"]);
                        log_message += Environment.NewLine;
                        if (objectResult.ContainsKey("Message"))
                            log_message += string.Format("{0} ", objectResult["Message"]);
                        // A full 25-character WMI datetime keeps its first 14 digits and drops the
                        // fraction and offset; otherwise log_date stays at the default DateTime.
                        if (objectResult["TimeGenerated"] != null && objectResult["TimeGenerated"].Length == 25)
                            log_date = DateTime.ParseExact(objectResult["TimeGenerated"].Remove(14,11), "yyyyMMddHHmmss",null);
                        ResultTrigger.Add(new ResultValue(log_message, log_date));
                    }
                    ++RunningTimes;
                }
                else
                {
                    // Disposing raises the Disposed event, which sends the collected list to the
                    // monitor engine.
                    TimerExecuter.Dispose();
                }
            }
        }
    }
}
