/*
 * Pairs a MonitoringRuleActions value with a list of MonitorRule objects from the monitoring
 * namespace, beside the message fields.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Monitoring;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class MonitoringRuleModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }

        public MonitoringRuleActions Actions { get; set; }

        /// <summary>
        /// Not initialised here, so it is null until assigned.
        /// </summary>
        public IList<MonitorRule> MonitorRules { get; set; }
    }
}
