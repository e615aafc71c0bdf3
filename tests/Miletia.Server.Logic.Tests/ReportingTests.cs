using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Dao;
using Miletia.Dao.Adapter;
using Miletia.Dao.Models.PatchManagement;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Grid;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using Miletia.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miletia.Server.Logic.Tests
{
    public class ReportingTests
    {
        [Fact]
        public void FilteredAgentReportIsExportedAsCsvAndJson()
        {
            MariaDb.Initialize();
            var lab1 = Guid.NewGuid();
            using (var context = DaoContext.Create())
            {
                var dao = context.Create<DaoAgent>();
                dao.Save(new AgentPoco(lab1) { MachineName = "LAB-001", Domain = "lab", EnrollementState = EnrollementState.Enrolled, DeviceAgentVersion = "2.38.8.0", Networks = { new NetworkPoco { IpAddress = "192.168.1.10" } } });
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "LAB-002", Domain = "lab" });
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "office-7", Domain = "hq" });
            }

            // Two inventories of LAB-001: the second one's networks replace the first one's.
            foreach (var ip in new[] { "10.0.0.7", "10.0.0.8" })
            {
                var answer = new ExportInventoryModel();
                answer.Commands.Add(new NetworkInformationsCommand { Model = new NetworkInterfacesModel { new NetworkInterfaceModel { IpAddress = ip, MacAddress = "AA-BB-CC-00-00-01" } } });
                using (var context = DaoContext.Create())
                {
                    var agent = context.Create<DaoAgent>().Get(lab1);
                    Assert.True(AdapterFactory.GetManagerAdapter(agent, context.Transaction).Parser.Parse(agent, answer));
                }
            }

            var query = new ReportingQuery("agents")
            {
                Properties = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("Domain"), new QueryProperty("Inventory.Networks.IpAddress"), new QueryProperty("Inventory.Networks.MacAddress") },
                Filter = new QueryValueFilter { Property = "MachineName", Value = "LAB-*" },
                Orders = new List<QueryOrder> { new QueryOrder { Property = "MachineName", OrderType = QueryOrder.Type.Descending } }
            };
            using (var context = DaoContext.Create(true))
            {
                var rows = new QueryBuilderAgent(context.Transaction.Session, query).GetData<object>();

                var csv = Encoding.GetEncoding(1252).GetString(new ReportingExportFormatter("CSV").Format(query.Properties, rows, CultureInfo.InvariantCulture));
                Assert.Equal("sep=;\r\nMachineName;Domain;InventoryNetworksIpAddress;InventoryNetworksMacAddress\r\nLAB-002;lab;;\r\nLAB-001;lab;10.0.0.8;AA-BB-CC-00-00-01\r\n", csv.Replace(Environment.NewLine, "\r\n"));

                var json = JArray.Parse(Encoding.UTF8.GetString(new ReportingExportFormatter("JSON").Format(query.Properties, rows, CultureInfo.InvariantCulture)));
                Assert.Equal(2, json.Count);
                Assert.Equal("LAB-002", (string)json[0]["MachineName"]);
                Assert.Equal("10.0.0.8", (string)json[1]["Inventory.Networks.IpAddress"]);

                // An enum value is shown under its stored member's name, not a later alias's.
                var state = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("EnrollementState") };
                var states = Encoding.UTF8.GetString(new ReportingExportFormatter("JSON").Format(state, new QueryBuilderAgent(context.Transaction.Session, new ReportingQuery("agents") { Properties = state, Filter = query.Filter }).GetData<object>(), CultureInfo.InvariantCulture));
                Assert.Contains("\"Enrolled\"", states);

                // The agent's own networks, from its hello, stay apart from its inventory's.
                Assert.Equal("192.168.1.10", context.Create<DaoAgent>().Get(lab1).Networks.Single().IpAddress);
            }
        }

        [Fact]
        public void NetworkDnsColumnShowsThePrimaryDns()
        {
            MariaDb.Initialize();
            var id = Guid.NewGuid();
            using (var context = DaoContext.Create())
            {
                context.Create<DaoAgent>().Save(new AgentPoco(id) { MachineName = "DNS-001", DeviceAgentVersion = "2.38.8.0" });
            }
            var answer = new ExportInventoryModel();
            answer.Commands.Add(new NetworkInformationsCommand { Model = new NetworkInterfacesModel { new NetworkInterfaceModel { IpAddress = "10.0.1.7", Dns = "10.0.1.53", DnsSecondary = "10.0.1.54" } } });
            using (var context = DaoContext.Create())
            {
                var agent = context.Create<DaoAgent>().Get(id);
                Assert.True(AdapterFactory.GetManagerAdapter(agent, context.Transaction).Parser.Parse(agent, answer));
            }

            var query = new ReportingQuery("agents")
            {
                Properties = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("Inventory.Networks.Dns") },
                Filter = new QueryValueFilter { Property = "MachineName", Value = "DNS-001" }
            };
            using (var context = DaoContext.Create(true))
            {
                var row = (object[])new QueryBuilderAgent(context.Transaction.Session, query).GetData<object>().Single();
                Assert.Equal("10.0.1.53", row[1]);
            }
        }

        [Fact]
        public void CsvExportKeepsAValueHoldingTheSeparatorInOneCell()
        {
            var properties = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("Tag1") };
            var rows = new List<object> { new object[] { "LAB-003", "Paris; floor 2" } };

            var csv = Encoding.GetEncoding(1252).GetString(new ReportingExportFormatter("CSV").Format(properties, rows, CultureInfo.InvariantCulture));

            Assert.Equal("sep=;\r\nMachineName;Tag1\r\nLAB-003;\"Paris; floor 2\"\r\n", csv.Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void GridTextRulesMatchPartOfTheValue()
        {
            var adapter = new GridAdapter();
            var filter = (QueryFilterAnd)adapter.ExtractQueryFilter(adapter.ExtractGridFilters(new[] { "{\"groupOp\":\"AND\",\"rules\":[{\"field\":\"MachineName\",\"op\":\"bw\",\"data\":\"LAB\"},{\"field\":\"Domain\",\"op\":\"nc\",\"data\":\"hq\"}]}" }));

            Assert.Equal("LAB*", ((QueryValueFilter)filter.Left).Value);
            Assert.Equal("*hq*", ((QueryValueFilter)filter.Right).Value);
        }

        [Fact]
        public void PatchManagementComparesAgentVersionsByNumber()
        {
            MariaDb.Initialize();
            using (var context = DaoContext.Create())
            {
                context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "PM-1", OSFamily = OSFamily.Windows, DeviceAgentVersion = "10.0.0.0" });
                context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "PM-2", OSFamily = OSFamily.Windows, DeviceAgentVersion = "2.3.0.0" });
            }

            var query = new ReportingQuery("agents")
            {
                Properties = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("PatchManagementEnabled") },
                Filter = new QueryValueFilter { Property = "MachineName", Value = "PM-*" },
                Orders = new List<QueryOrder> { new QueryOrder { Property = "MachineName" } }
            };
            using (var context = DaoContext.Create(true))
            {
                var rows = new QueryBuilderAgent(context.Transaction.Session, query).GetData<object>().Cast<object[]>().Select(x => x[1]);
                Assert.Equal(new object[] { PatchManagementStatus.NeedInventory, PatchManagementStatus.OutdatedAgent }, rows);
            }
        }

        [Fact]
        public void IncidentsAreFilteredByStartDayAndAlertCount()
        {
            MariaDb.Initialize();
            using (var context = DaoContext.Create())
            {
                context.Create<DaoIncidentManagement>().Save(new IncidentManagementPoco { StartDate = new DateTime(2001, 2, 3, 10, 0, 0, DateTimeKind.Utc), EndDate = new DateTime(2001, 2, 3, 11, 0, 0, DateTimeKind.Utc) });
            }

            var query = new ReportingQuery("incidents")
            {
                Properties = new List<QueryProperty> { new QueryProperty("StartDate"), new QueryProperty("NumberAlerts") },
                Filter = new QueryFilterAnd { Left = new QueryIntervalFilter { Property = "StartDate", MinValue = "2001-02-03", MaxValue = "2001-02-03" }, Right = new QueryIntervalFilter { Property = "NumberAlerts", MaxValue = "1" } }
            };
            using (var context = DaoContext.Create(true))
            {
                var builder = new QueryBuilderIncident(context.Transaction.Session, query);
                Assert.Single(builder.GetData<object>());
                // The alert count is offered as an interval filter, as the other counts are.
                Assert.True(builder.Properties["NumberAlerts"].CanBeIntervalFilter);
            }
        }
    }

    /// <summary>
    /// Points the DAO at a database of its own on the MariaDB that .ci/mariadb.sh starts (settings
    /// from the environment or its env file) and builds the schema once.
    /// </summary>
    internal static class MariaDb
    {
        private static readonly Lazy<bool> Initialized = new Lazy<bool>(() =>
        {
            TestDatabase.Create(TestDatabase.Name("logic"));
            DaoHelper.InitializeHelper();
            return true;
        });

        public static void Initialize() => _ = Initialized.Value;
    }
}
