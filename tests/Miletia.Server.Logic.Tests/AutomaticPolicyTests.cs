using System;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Xunit;
using static Miletia.Dao.Utils.QueryUtils;

namespace Miletia.Server.Logic.Tests
{
    public class AutomaticPolicyTests
    {
        [Fact]
        public void RenamedAgentFiresTheTriggerAndIsMovedToTheGroup()
        {
            var oldAgent = new AgentPoco { MachineName = "office-7", LastInventory = DateTime.UtcNow.AddDays(-1) };
            var agent = new AgentPoco { MachineName = "LAB-042", AgentIdentifier = Guid.NewGuid(), LastInventory = DateTime.UtcNow };
            var data = new AgentChangedTriggerData { OldAgent = oldAgent, Agent = agent };
            var trigger = new AgentChangedTrigger { ValueToWatch = "MachineName", ValueExpected = "lab-", Condition = ExpressionCondition.Contains };

            Assert.True(trigger.IsRunNeeded(null, ref data));
            var unchanged = new AgentChangedTriggerData { OldAgent = agent, Agent = agent };
            Assert.False(trigger.IsRunNeeded(null, ref unchanged));

            var command = new AgentToManualGroupAction { GroupId = 5 }.RunAction(new RecipePoco(), data, null);

            var move = Assert.IsType<MoveGroupCommand>(command.BinaryCommand);
            Assert.Equal(5, move.Model.GroupId);
            Assert.Equal(new[] { agent.AgentIdentifier }, move.Model.To);
            Assert.Equal(command.Guid, move.WebGuid);
        }
    }
}
