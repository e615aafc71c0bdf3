using System;
using System.Collections.Generic;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Monitoring;
using Newtonsoft.Json;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    [Collection("Engines database")]
    public class MonitoringIncidentEngineTests
    {
        private static MonitoringAlertPoco Alert(ConditionTriggerPoco trigger, DateTime date, int value)
        {
            var alert = new MonitoringAlertPoco { MonitoringRule = new MonitoringRulePoco(), Agent = new AgentPoco(Guid.NewGuid()), DateAlert = date };
            alert.AlertResults = new List<MonitoringAlertResultPoco>
            {
                new MonitoringAlertResultPoco { ConditionTrigger = trigger, Result = new MonitoringAlertResult { Result = new List<ResultValue> { new ResultValue(value, date) } } }
            };
            return alert;
        }

        [Fact]
        public void AlertsOfARuleAreGroupedIntoTheIncidentSummary()
        {
            var trigger = new ConditionTriggerPoco { Id = 7, Operator = OperatorTrigger.greater };
            var incident = new IncidentManagementPoco();
            var first = DateTime.UtcNow.AddMinutes(-1);
            using (var context = DaoContext.Create(true))
            {
                var engine = new MonitoringIncidentEngine(context);
                Assert.True(engine.AddAlertToIncident(incident, Alert(trigger, first, 91)));
                Assert.True(engine.AddAlertToIncident(incident, Alert(trigger, first.AddSeconds(30), 95)));
            }

            var summary = JsonConvert.DeserializeObject<MonitoringIncidentEngine.AlertSummaryModel>(incident.AlertSummary);
            Assert.Equal(2, summary.NbAlerts);
            var grouped = Assert.Single(summary.ConditionTriggers);
            Assert.Equal(2, grouped.NbAlertsTriggered);
            Assert.Equal(new[] { "91", "95" }, grouped.Results);
        }
    }
}
