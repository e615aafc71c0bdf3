/*
 * An alert tying an agent to a monitoring rule, with its alert date and an acknowledged flag.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Manager.Common.Domain
{
    public interface IMonitoringAlertPoco
    {
        AgentPoco Agent { get; set; }
        MonitoringRulePoco MonitoringRule { get; set; }

        DateTime DateAlert { get; set; }
        bool Ack { get; set; }
    }
}
