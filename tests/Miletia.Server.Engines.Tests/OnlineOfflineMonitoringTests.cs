using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.MonitoringEngine;
using Miletia.Tests;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    [Collection("Engines database")]
    public class OnlineOfflineMonitoringTests
    {
        private static int OpenIncidents(AgentPoco agent)
        {
            using (var context = DaoContext.Create(true))
            {
                return context.Create<DaoOnlineOfflineIncident>().GetAllOpenByAgent(agent).Count;
            }
        }

        // Saves an offline device in a new group watched by an always-open on/off rule, then
        // raises its offline event and waits for the incident.
        private static GroupManual OpenIncidentOnOfflineDevice(string groupName, string machineName, out AgentPoco agent, out LastPulsePoco lastPulse)
        {
            var group = new GroupManual { Name = groupName };
            using (var context = DaoContext.Create())
            {
                context.Create<DaoGroupManual>().Save(group);
                agent = new AgentPoco(Guid.NewGuid()) { MachineName = machineName, EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
                agent.LoadGroups(new List<GroupManual> { group });
                context.Create<DaoAgent>().Save(agent);
                lastPulse = new LastPulsePoco(agent) { IsOnline = false, LastPulse = DateTime.UtcNow.AddHours(-1) };
                context.Create<DaoLastPulse>().Save(lastPulse);

                var rule = new OnlineOfflineRulePoco { GroupId = group.Id, Enabled = true, AlertDelay = 0 };
                rule.Periods.Add(new OnlineOfflinePeriodPoco { Rule = rule, StartDay = DayOfWeek.Sunday, StartTime = DateTime.Today, EndDay = DayOfWeek.Saturday, EndTime = DateTime.Today.AddDays(1).AddSeconds(-1) });
                context.Create<DaoOnlineOfflineRule>().Save(rule);
            }

            OnlineOfflineMonitoringEngine.Instance.Process("IsOnlineChanged", lastPulse, false, false);
            var saved = agent;
            Assert.True(TestDatabase.WaitFor(() => OpenIncidents(saved) == 1));
            return group;
        }

        [Fact]
        public void OfflineDeviceOpensAnIncidentOnItsGroupRuleAndReturningClosesIt()
        {
            AgentPoco agent;
            LastPulsePoco lastPulse;
            OpenIncidentOnOfflineDevice("Watched", "watched-pc", out agent, out lastPulse);

            using (var context = DaoContext.Create())
            {
                lastPulse = context.Create<DaoLastPulse>().Get(agent.Id);
                lastPulse.IsOnline = true;
                lastPulse.LastPulse = DateTime.UtcNow;
                context.Create<DaoLastPulse>().Update(lastPulse);
            }

            OnlineOfflineMonitoringEngine.Instance.Process("IsOnlineChanged", lastPulse, true, true);
            Assert.True(TestDatabase.WaitFor(() => OpenIncidents(agent) == 0));
        }

        [Fact]
        public void MovingAnOfflineDeviceOutOfEveryGroupClosesItsIncident()
        {
            AgentPoco agent;
            LastPulsePoco lastPulse;
            var group = OpenIncidentOnOfflineDevice("Left", "leaving-pc", out agent, out lastPulse);

            // The devices page moves the device out of every group and raises the event.
            agent.ClearGroups();
            AgentGroupChangedEvent.AgentGroupChange(this, agent, group);
            Assert.True(TestDatabase.WaitFor(() => OpenIncidents(agent) == 0));
        }
    }
}
