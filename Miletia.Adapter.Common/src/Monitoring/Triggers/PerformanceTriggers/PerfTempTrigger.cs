/*
 * Asks the agent once for temperature readings and reports them all to MonitorEngine as the alert
 * result for this condition trigger. The readings are copied into a list first. The alert carries
 * the condition's Guid and PropertyTrigger, with an empty value map. The trigger is a PoolTrigger
 * tied to PoolEvent, like the other single-shot performance triggers.
 */
using System;
using System.Collections.Generic;

using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Engine.Pulse;

namespace Miletia.Adapter.Common.Monitoring.Triggers.PerformanceTriggers
{
    public class PerfTempTrigger : PoolTrigger
    {
        public override Type EventTriggerType
        {
            get { return typeof(PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public PerfTempTrigger()
        {
        }

        public PerfTempTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService)
        {
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger)
        {
            var commandResponse = agentService.ExecuteCommand(new MonitorTempCommand());

            // An error response, or a value that is not a list of MonitorTempModel, leaves this
            // check without any report.
            if (!(commandResponse.ResponseValue is IModelError))
            {
                var responseValue = commandResponse.ResponseValue as IModelList<MonitorTempModel>;

                if (responseValue != null)
                {
                    // Every reading returned is kept, not only the first. This differs from the
                    // CPU and RAM triggers, which keep one entry per tick.
                    var result = new List<MonitorTempModel>();
                    foreach (var monitorTempModel in responseValue)
                    {
                        result.Add(monitorTempModel);
                    }

                    var trigger = GetAlertResult(result);

                    MonitorEngine.MonitorEngine.AddAlertResult(conditionTrigger.Guid, trigger);
                }
            }
        }

        /// <summary>
        /// Result is the caller's list, not a copy. Values starts as an empty map.
        /// </summary>
        private MonitoringAlertResult GetAlertResult(List<MonitorTempModel> result)
        {
            return new MonitoringAlertResult
            {
                ConditionTriggerGuid = ConditionTrigger.Guid,
                ConditionProperty = ConditionTrigger.PropertyTrigger,
                Result = result,
                Values = new MonitoringAlertResultMap()
            };
        }
    }
}
