/*
 * Windows variant of the shared shell trigger that runs a command once per call until
 * NbOfCheckingTrigger runs have been made, then disposes the timer that drives it. Each run
 * launches either the script at ScriptTriggerPath with ParamsTrigger as its arguments, or
 * ParamsTrigger itself as the command line, through the agent's LaunchCmdCommand with a time-out
 * from EvaluateTimeOutTime. The decoded output, or an empty string, is added to ResultTrigger with
 * the time the run began. lockInstance keeps runs started by timer ticks from overlapping.
 */
using System;
using System.Text;
using Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using System.IO;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.SystemTriggers
{
    public class ShellTrigger : Miletia.Adapter.Common.Monitoring.Triggers.SystemTriggers.ShellTrigger
    {
        public ShellTrigger()
        {
        }
        public ShellTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger,
             AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
        }


        protected override void Do(object sender = null, EventArgs e = null)
        {
            lock (lockInstance)
            {
                // Captured before the command starts, so the recorded time marks the start of the
                // measurement rather than its end.
                var dateMeasure = DateTime.UtcNow;
                if (RunningTimes < ConditionTrigger.NbOfCheckingTrigger)
                {
                    bool isCmd = false;
                    var myExecCommand = new LaunchCmdCommand
                    {
                        Model = new LaunchCmdModel()
                    };
                    if (!String.IsNullOrEmpty(ScriptTriggerPath))
                    {
                        isCmd = true;
                        // The script path is quoted so a path with spaces stays one argument; the
                        // working directory is the system drive's root, such as C:\.
                        myExecCommand.Model.Path = String.Format("\"{0}\"", ScriptTriggerPath);
                        myExecCommand.Model.Parameters = ParamsTrigger;
                        myExecCommand.Model.WorkingDirectory = Path.GetPathRoot(Environment.SystemDirectory);
                    }
                    else
                    {
                        // Without a script, ParamsTrigger is the whole command and no separate
                        // parameters or working directory are set.
                        myExecCommand.Model.Path = ParamsTrigger;
                    }
                    myExecCommand.Model.Timeout = EvaluateTimeOutTime();
                    var myResult =
                        agentService.ExecuteCommand(myExecCommand).ResponseValue as LaunchCmdModel;
                    if (myResult != null)
                    {
                        // The code page reported by the result decodes each output chunk, and each
                        // chunk becomes its own line.
                        var encoding = Encoding.GetEncoding(myResult.EncodingCodePage);
                        var sb = new StringBuilder();
                        // Only "sys.gen.result" keeps the output; for other properties an empty
                        // string is recorded, which still marks that a run took place at
                        // dateMeasure.
                        if (ConditionTrigger.PropertyTrigger == "sys.gen.result")
                        {
                            foreach (var b in myResult.Output)
                            {
                                sb.AppendLine(encoding.GetString(b));
                            }
                        }

                        var resultValue = new ResultValue(sb.ToString(), dateMeasure);
                        ResultTrigger.Add(resultValue);
                    }
                    // Raised even when the result is null, so a failing command still uses up one
                    // of the allowed runs.
                    ++RunningTimes;
                }
                else
                {
                    // The run limit has been reached; disposing the timer stops further calls.
                    if (TimerExecuter != null)
                    {
                        TimerExecuter.Dispose();
                    }
                }
            }
        }
    }
}
