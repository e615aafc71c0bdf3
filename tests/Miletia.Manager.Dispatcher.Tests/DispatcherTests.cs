using System;
using System.Collections.Generic;
using System.Threading;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Plugin;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Dispatcher.Pulse;
using Miletia.SchedulingEngine;
using Miletia.Tests;
using Xunit;
using Task = Miletia.Common.Command.Task;

namespace Miletia.Manager.Dispatcher.Tests
{
    [Collection("Dispatcher")]
    public class DispatcherTests
    {
        private readonly DispatcherFixture fixture;

        public DispatcherTests(DispatcherFixture fixture)
        {
            this.fixture = fixture;
        }

        private static CommandPoco Poco(ICommand<IModelCommand> command)
        {
            return new CommandPoco { BinaryCommand = command, CommandType = command.GetType().ToString(), Guid = command.WebGuid };
        }

        private static AgentPoco SaveAgent(string name, GroupManual group = null)
        {
            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = name, Group = group, EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
            using (var context = DaoContext.Create())
            {
                context.Create<DaoAgent>().Save(agent);
            }
            return agent;
        }

        private IModel Execute(ICommand<IModelCommand> command)
        {
            return ((IPluginContext)fixture.Dispatcher.Executor).ExecuteCommand(command).ResponseValue;
        }

        [Fact]
        public void APolicyCommandQueuedForTheServerRunsOnTheToolsAdapterAtThePulse()
        {
            var target = SaveAgent("policy-target");
            var inventory = new GenerateInventoryCommand { Model = new GenerateInventoryModel { DoInventory = true }, WebGuid = Guid.NewGuid() };
            var play = new PlayCommandOnAgentCommand { WebGuid = Guid.NewGuid(), Model = new PlayCommandOnAgentModel { Commands = new List<CommandPoco> { Poco(inventory) } } };
            play.Model.To.Add(target.AgentIdentifier);
            using (var context = DaoContext.Create())
            {
                Publisher.PublishPoliciesCommands(context.Transaction, Poco(play));
            }

            fixture.Manager.PulseEngine.Notify(typeof(PublishedTaskObserver));

            // The server's response is stored, and the command it carried waits in the target's
            // queue.
            Assert.True(TestDatabase.WaitFor(() =>
            {
                using (var context = DaoContext.Create(true))
                {
                    var responses = context.Create<DaoCommandResponse>().GetAllFromWebGuid(play.WebGuid);
                    return responses.Count == 1 && responses[0].ResponseState == ResponseState.CommandResponse;
                }
            }));
            using (var context = DaoContext.Create(true))
            {
                var queued = context.Create<DaoCommandResponse>().GetAllFromAgentNotTaken(context.Create<DaoAgent>().Get(target.AgentIdentifier));
                Assert.IsType<GenerateInventoryCommand>(Assert.Single(queued).Command.BinaryCommand);
            }
        }

        [Fact]
        public void AGroupTriggerOfAServerRuleHitsOnlyForAgentsMovedIntoItsGroup()
        {
            var condition = new ConditionTrigger { Guid = Guid.NewGuid(), PropertyTrigger = "agent_group", ParamsTrigger = "Sales" };
            var rule = new MonitorRule { Guid = Guid.NewGuid(), Name = "Moved to Sales", Enable = true, CheckFrequency = 1, FrequencyUnit = MonitorRuleFrequencyUnit.Second, Task = new Task() };
            rule.ConditionTriggers.Add(condition);
            var added = Execute(new MonitoringRuleCommand { WebGuid = Guid.NewGuid(), Model = new MonitoringRuleModel { Actions = MonitoringRuleActions.Add, MonitorRules = new List<MonitorRule> { rule } } });
            Assert.IsType<MonitoringRuleModel>(added);

            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "mover", Group = new GroupManual { Name = "Sales" } };
            AgentGroupChangedEvent.AgentGroupChange(this, agent, null);
            Assert.Equal(true, MonitorEngine.GetAlertResult(condition.Guid).Result);
            Assert.Equal("Unassigned", MonitorEngine.GetAlertResult(condition.Guid).Values["OldGroupName"].ToString());

            // The watch lets one event through per check frequency of the rule.
            Thread.Sleep(1100);
            agent.Group = new GroupManual { Name = "Stock" };
            AgentGroupChangedEvent.AgentGroupChange(this, agent, null);
            Assert.Equal(false, MonitorEngine.GetAlertResult(condition.Guid).Result);
        }

        [Fact]
        public void DeployingARuleThatNoAgentNeedsLeavesNoTransactionOpen()
        {
            var rule = new MonitoringRulePoco { Guid = Guid.NewGuid(), Name = "deployed-nowhere", Enabled = true };
            using (var context = DaoContext.Create())
            {
                context.Create<DaoMonitoringRule>().Save(rule);
            }
            // An agent with no group is out of the rule's scope, so nothing is published.
            var model = new DeployRuleModel { RuleId = rule.Id };
            model.To.Add(SaveAgent("out-of-scope").AgentIdentifier);
            Assert.Same(model, Execute(new DeployRuleCommand { WebGuid = Guid.NewGuid(), Model = model }));

            // A transaction left open on the rules keeps their table from being locked.
            TestDatabase.Scalar(TestDatabase.Name("dispatcher"), "SET lock_wait_timeout = 2; LOCK TABLES wp_monitoring_rule WRITE; UNLOCK TABLES");
        }

        [Fact]
        public void MoveGroupPutsTheAgentsInTheGroupWithItsParentsAsLevels()
        {
            var parent = new GroupManual { Name = "Region" };
            var child = new GroupManual { Name = "Shop", Parent = parent };
            using (var context = DaoContext.Create())
            {
                context.Create<DaoGroupManual>().Save(parent);
                context.Create<DaoGroupManual>().Save(child);
            }
            var agent = SaveAgent("moved-pc");

            var model = new MoveGroupModel { GroupId = child.Id };
            model.To.Add(agent.AgentIdentifier);
            Assert.Same(model, Execute(new MoveGroupCommand { WebGuid = Guid.NewGuid(), Model = model }));

            using (var context = DaoContext.Create(true))
            {
                var moved = context.Create<DaoAgent>().Get(agent.AgentIdentifier);
                Assert.Equal(child.Id, moved.Group.Id);
                Assert.Equal(parent.Id, moved.GroupLevel1.Id);
                Assert.Equal(child.Id, moved.GroupLevel2.Id);
                Assert.Null(moved.GroupLevel3);
            }
        }
    }
}
