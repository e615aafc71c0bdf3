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

        [Fact]
        public void OfflineDeviceOpensAnIncidentOnItsGroupRuleAndReturningClosesIt()
        {
            AgentPoco agent;
            LastPulsePoco lastPulse;
            using (var context = DaoContext.Create())
            {
                var group = new GroupManual { Name = "Watched" };
                context.Create<DaoGroupManual>().Save(group);
                agent = new AgentPoco(Guid.NewGuid()) { MachineName = "watched-pc", EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
                agent.LoadGroups(new List<GroupManual> { group });
                context.Create<DaoAgent>().Save(agent);
                lastPulse = new LastPulsePoco(agent) { IsOnline = false, LastPulse = DateTime.UtcNow.AddHours(-1) };
                context.Create<DaoLastPulse>().Save(lastPulse);

                var rule = new OnlineOfflineRulePoco { GroupId = group.Id, Enabled = true, AlertDelay = 0 };
                rule.Periods.Add(new OnlineOfflinePeriodPoco { Rule = rule, StartDay = DayOfWeek.Sunday, StartTime = DateTime.Today, EndDay = DayOfWeek.Saturday, EndTime = DateTime.Today.AddDays(1).AddSeconds(-1) });
                context.Create<DaoOnlineOfflineRule>().Save(rule);
            }

            OnlineOfflineMonitoringEngine.Instance.Process("IsOnlineChanged", lastPulse, false, false);
            Assert.True(TestDatabase.WaitFor(() => OpenIncidents(agent) == 1));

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
            GroupManual group;
            using (var context = DaoContext.Create())
            {
                group = new GroupManual { Name = "Left" };
                context.Create<DaoGroupManual>().Save(group);
                agent = new AgentPoco(Guid.NewGuid()) { MachineName = "leaving-pc", EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
                agent.LoadGroups(new List<GroupManual> { group });
                context.Create<DaoAgent>().Save(agent);
                lastPulse = new LastPulsePoco(agent) { IsOnline = false, LastPulse = DateTime.UtcNow.AddHours(-1) };
                context.Create<DaoLastPulse>().Save(lastPulse);

                var rule = new OnlineOfflineRulePoco { GroupId = group.Id, Enabled = true, AlertDelay = 0 };
                rule.Periods.Add(new OnlineOfflinePeriodPoco { Rule = rule, StartDay = DayOfWeek.Sunday, StartTime = DateTime.Today, EndDay = DayOfWeek.Saturday, EndTime = DateTime.Today.AddDays(1).AddSeconds(-1) });
                context.Create<DaoOnlineOfflineRule>().Save(rule);
            }

            OnlineOfflineMonitoringEngine.Instance.Process("IsOnlineChanged", lastPulse, false, false);
            Assert.True(TestDatabase.WaitFor(() => OpenIncidents(agent) == 1));

            // The devices page moves the device out of every group and raises the event.
            agent.ClearGroups();
            AgentGroupChangedEvent.AgentGroupChange(this, agent, group);
            Assert.True(TestDatabase.WaitFor(() => OpenIncidents(agent) == 0));
        }
    }
}
