using System;
using System.Collections.Generic;
using Miletia.Common.Agent;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Engine;
using Xunit;

namespace Miletia.Manager.Tests
{
    [Collection("Manager database")]
    public class EnrolmentTests
    {
        private readonly ManagerDatabase database;

        public EnrolmentTests(ManagerDatabase database)
        {
            this.database = database;
        }

        private static AgentInfo NewAgent(string name) => new AgentInfo
        {
            AgentIdentifier = Guid.NewGuid(),
            MachineName = name,
            IpAddress = "127.0.0.1",
            DeviceAgentVersion = "2.30.0.0",
            HelloDate = DateTime.Now
        };

        /// <summary>
        /// The hello of the web manager's handler (rev-1): a new agent is enlisted by the engine.
        /// </summary>
        private static (bool succeed, AgentPoco agent) Hello(AgentInfo agentInfo)
        {
            using (var context = DaoContext.Create())
            {
                var result = new AgentProcessEngine().AgentSayHello(context.Transaction, agentInfo.AgentIdentifier, agentInfo, new List<object>());
                return (result.IsSucceed, context.Create<DaoAgent>().Get(agentInfo.AgentIdentifier));
            }
        }

        private int AvailableSeats()
        {
            using (var context = DaoContext.Create(true))
            {
                return database.Application.LicenseManager.GetAvailableSeatsQuantity(context.Transaction);
            }
        }

        [Fact]
        public void HelloOfNewAgentsEnrolsThemWithinTheTrialSeatsAndRefusesTheAgentPastThem()
        {
            var seats = AvailableSeats();
            Assert.InRange(seats, 1, 5);

            for (var i = 0; i < seats; i++)
            {
                var (succeed, agent) = Hello(NewAgent("seat-" + i));
                Assert.True(succeed);
                Assert.Equal(EnrollementState.Enrolled, agent.EnrollementState);
            }
            Assert.Equal(0, AvailableSeats());

            var (refused, extra) = Hello(NewAgent("past-the-seats"));
            Assert.False(refused);
            Assert.NotNull(extra);
            Assert.NotEqual(EnrollementState.Enrolled, extra.EnrollementState);
            Assert.Equal(0, AvailableSeats());
        }
    }
}
