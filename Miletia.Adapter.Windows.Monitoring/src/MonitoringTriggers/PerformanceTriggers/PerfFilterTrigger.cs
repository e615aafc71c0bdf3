/*
 * Reads the state of the machine's write filter each time the condition trigger runs and hands it
 * to the monitor engine as an alert result. If the unified write filter is reported available, it
 * sends a UWF command asking for cache, volume, partition and mutex data. Otherwise it sends an
 * FBWF command. RunningTimes, shared with the base class, is raised first on each run and decides
 * whether the cached file list is also requested. A response of an unexpected type is dropped and
 * nothing is reported.
 */
using System;
using Miletia.Common.Agent;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.PulseEngine;
using Miletia.Common.Windows;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Monitoring.MonitorEvents;
using Miletia.Common.Models.WriteFilter;

namespace Miletia.Adapter.Windows.Monitoring.MonitoringTriggers.PerformanceTriggers {
    public class PerfFilterTrigger : PoolTrigger {
        public override Type EventTriggerType {
            get { return typeof(PoolEvent); }
        }

        protected override string ParamsTrigger { get; set; }

        public PerfFilterTrigger() {

        }
        public PerfFilterTrigger(MonitorRule monitorRule, ConditionTrigger conditionTrigger, AgentPulseEngine agentPulseEngine, IExecutor agentService)
            : base(monitorRule, conditionTrigger, agentPulseEngine, agentService) {
        }

        protected override void ExecuteConditionTrigger(ConditionTrigger conditionTrigger) {
            RunningTimes++;
            Miletia.Common.Models.Common.WriteFilterModel wf;
            if (UtilsWin.GetWriteFiltersAvailability().UwfIsAvailable)
            {
                // RunningTimes was already raised above, so the file list is requested on runs 1,
                // 6, 11 and so on: first call 1 % 5 == 1 is true, second call 2 % 5 == 2 is false.
                var modelWrite = new WriteFilterUWFModel { GetCacheFilesList = (RunningTimes % 5 == 1), ActionExtended = WriteFilterUWFActions.AskCache | WriteFilterUWFActions.AskVolume | WriteFilterUWFActions.AskPartition | WriteFilterUWFActions.AskMutex};
                var execCommandWriteFilter = new WriteFilterUWFCommand
                {
                    IsInit = true,
                    Model = modelWrite
                };
                // The as cast leaves wf null when the response value is not a WriteFilterUWFModel,
                // which skips the report below.
                wf = agentService.ExecuteCommand(execCommandWriteFilter).ResponseValue as WriteFilterUWFModel;
            }
            else
            {
                var execCommandWriteFilter = new WriteFilterFBWFCommand
                {
                    IsInit = true
                };
                wf = agentService.ExecuteCommand(execCommandWriteFilter).ResponseValue as WriteFilterFBWFModel;
            }
            // With null, nothing is added for this Guid, so whatever result the engine held from
            // an earlier run stays in place.
            if (wf != null)
            {

                var conditionResult = GetAlertResult(wf);
                MonitorEngine.AddAlertResult(conditionTrigger.Guid, conditionResult);
            }
            
        }

        /// <summary>
        /// Wraps the filter model as the alert's Result, tagged with the trigger's Guid and
        /// property, with an empty value map.
        /// </summary>
        private MonitoringAlertResult GetAlertResult(Miletia.Common.Models.Common.WriteFilterModel result) {
            return new MonitoringAlertResult {
                ConditionTriggerGuid = ConditionTrigger.Guid,
                ConditionProperty = ConditionTrigger.PropertyTrigger,
                Result = result,
                Values = new MonitoringAlertResultMap()
            };
        }


    }
}
