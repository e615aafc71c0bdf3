using System;
using System.Collections.Generic;
using Miletia.Common.Commands.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Xunit;

namespace Miletia.Manager.Domain.Tests
{
    public class ManagerCommonTests
    {
        [Fact]
        public void AgentsSharingMacAddressesUnderAnotherHostnameAreInConflict()
        {
            var reason = ManagerCommon.GuessDuplicationReason("host-b&00:11:22:33:44:55&66:77:88:99:AA:BB", "host-a&00:11:22:33:44:55&66:77:88:99:AA:BB", false);

            Assert.Equal(DuplicationReason.MacAddress | DuplicationReason.HostName, reason);
            Assert.True(ManagerCommon.IsConflictingReason(reason));
        }

        [Fact]
        public void AgentsSharingNoIdentifierAreNotInConflict()
        {
            var reason = ManagerCommon.GuessDuplicationReason("host-b&00:11:22:33:44:55", "host-a&66:77:88:99:AA:BB", false);

            Assert.Equal(DuplicationReason.MacAddresses | DuplicationReason.HostName, reason);
            Assert.False(ManagerCommon.IsConflictingReason(reason));
        }

        [Fact]
        public void UserIsGrantedOnlyGroupsUnderHisOwn()
        {
            var granted = new GroupManual { Id = 1, Name = "granted" };
            var child = new GroupManual { Id = 2, Name = "child", Parent = granted };
            var other = new GroupManual { Id = 3, Name = "other" };
            var user = new UserPoco { GroupsGranted = new List<GroupManual> { granted } };

            Assert.Equal(1, user.IsGranted(child));
            Assert.Equal(-1, user.IsGranted(other));
        }

        [Fact]
        public void TaskMadeFromATemplateLeavesTheTemplateCommandAsItWas()
        {
            var webGuid = Guid.NewGuid();
            var template = new TemplatePoco { Name = "Uptime" };
            template.Commands.Add(new CommandPoco { Guid = webGuid, BinaryCommand = new UptimeCommand { WebGuid = webGuid } });

            var task = new TaskPoco(template);

            Assert.Equal(webGuid, template.Commands[0].BinaryCommand.WebGuid);
            Assert.Equal(task.Commands[0].Guid, task.Commands[0].BinaryCommand.WebGuid);
        }

        [Fact]
        public void ClonedRequestKeepsItsSqlFunctionProjection()
        {
            var request = new RequestModel { Projections = new List<Projection> { new SqlFunction { Field = "Agent.Uptime", FunctionName = "uptime", SqlCode = "NOW() - ?1", Type = SqlFunctionType.Function } } };

            var function = Assert.IsType<SqlFunction>(request.Clone().Projections[0]);

            Assert.Equal("Agent.Uptime", function.Field);
            Assert.Equal("uptime", function.FunctionName);
            Assert.Equal("NOW() - ?1", function.SqlCode);
            Assert.Equal(SqlFunctionType.Function, function.Type);
        }

        [Fact]
        public void CsvExportWritesEachValueAsOneCell()
        {
            var date = new DateTime(2020, 1, 2);
            var rows = new List<object> { new Dictionary<string, object> { { "Agent.MachineName", "LAB-004" }, { "Agent.Comment", "Lyon\nfloor 3" }, { "Agent.LastInventory", date } } };

            var csv = (string)ExportUtils.Export(rows, ExportType.CSV);

            // A date is one cell under its own column, written as the other exported dates are.
            Assert.EndsWith("Agent.MachineName;Agent.Comment;Agent.LastInventory" + Environment.NewLine + "LAB-004;\"Lyon\nfloor 3\";" + date + ";" + Environment.NewLine, csv);
        }

        private class Inventory { public List<string> Disks { get; set; } }

        [Fact]
        public void CsvExportGivesSameNamedListsOfARowAndItsNestedObjectAColumnEach()
        {
            var rows = new List<object>
            {
                new Dictionary<string, object> { { "Agent.MachineName", "LAB-004" }, { "Agent.Disks", new List<string> { "C:", "D:" } }, { "Agent.Inventory", new Inventory { Disks = new List<string> { "sda" } } } },
                new Dictionary<string, object> { { "Agent.MachineName", "LAB-005" }, { "Agent.Disks", new List<string>() }, { "Agent.Inventory", new Inventory { Disks = new List<string> { "sda", "sdb", "sdc" } } } }
            };

            var csv = (string)ExportUtils.Export(rows, ExportType.CSV);

            Assert.EndsWith("Agent.MachineName;Disks;Inventory.Disks" + Environment.NewLine + "LAB-004;2;1;" + Environment.NewLine + "LAB-005;;3;" + Environment.NewLine, csv);
        }

        [Fact]
        public void TryCastTakesNonStringValuesAndReadsAPlainNumberAsMilliseconds()
        {
            Assert.True(ManagerCommon.TryCast(typeof(int), 5L, out var number));
            Assert.Equal(5, number);
            Assert.True(ManagerCommon.TryCast(typeof(DayOfWeek), 1L, out var day));
            Assert.Equal(DayOfWeek.Monday, day);
            Assert.True(ManagerCommon.TryCast(typeof(TimeSpan), "5", out var duration));
            Assert.Equal(TimeSpan.FromMilliseconds(5), duration);
        }

        [Fact]
        public void ExpressionOfAPathThroughATypedListIsBuilt()
        {
            Assert.True(ManagerCommon.TryGetExpression(typeof(RequestModel), "Projections.Field", out var expression));
            Assert.Equal(typeof(string), ((System.Linq.Expressions.Expression)expression).Type);
        }
    }
}
