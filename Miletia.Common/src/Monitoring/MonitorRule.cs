using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;

namespace Miletia.Common.Monitoring
{

    /// <summary>
    /// A value sampled at a point in time; the parameterless constructor is for serializers.
    /// </summary>
    [Serializable]
    public class ResultValue
    {
        public object Value { get; set; }
        public DateTime Date { get; set; }

        public ResultValue(object value, DateTime date)
        {
            Date = date;
            Value = value;
        }

        public ResultValue() { }
    }

    /// <summary>
    /// Rule can be executed locally or via remote-control which will have results transferred back
    /// </summary>
    [Serializable]
    public class MonitorRule : IModelCommand
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public IList<ConditionTrigger> ConditionTriggers { get; set; }

        public Task Task { get; set; }

        public bool Enable { get; set; }

        /// <summary>
        /// Chooses between any-trigger and all-triggers matching when conditions are combined.
        /// </summary>
        public bool EvaluateOr { get; set; }

        public DateTime LastEvaluation { get; set; }

        public string Md5Hash { get; set; }

        public virtual MonitorRuleTypeAlert TypeAlert { get; set; }

        public virtual DateTime ExpirationTime { get; set; }

        /// <summary>
        /// Interpreted in FrequencyUnit; see UtilsMonitoring.GoodTimeToTick.
        /// </summary>
        public int CheckFrequency { get; set; }

        public MonitorRuleFrequencyUnit FrequencyUnit { get; set; }

        public MonitorRule()
        {
            ConditionTriggers = new List<ConditionTrigger>();
        }


        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }
    }
}
