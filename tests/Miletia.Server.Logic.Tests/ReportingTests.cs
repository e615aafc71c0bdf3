using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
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
            using (var context = DaoContext.Create())
            {
                var dao = context.Create<DaoAgent>();
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "LAB-001", Domain = "lab", EnrollementState = EnrollementState.Enrolled });
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "LAB-002", Domain = "lab" });
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "office-7", Domain = "hq" });
            }

            var query = new ReportingQuery("agents")
            {
                Properties = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("Domain") },
                Filter = new QueryValueFilter { Property = "MachineName", Value = "LAB-*" },
                Orders = new List<QueryOrder> { new QueryOrder { Property = "MachineName", OrderType = QueryOrder.Type.Descending } }
            };
            using (var context = DaoContext.Create(true))
            {
                var rows = new QueryBuilderAgent(context.Transaction.Session, query).GetData<object>();

                var csv = Encoding.GetEncoding(1252).GetString(new ReportingExportFormatter("CSV").Format(query.Properties, rows, CultureInfo.InvariantCulture));
                Assert.Equal("sep=;\r\nMachineName;Domain\r\nLAB-002;lab\r\nLAB-001;lab\r\n", csv.Replace(Environment.NewLine, "\r\n"));

                var json = JArray.Parse(Encoding.UTF8.GetString(new ReportingExportFormatter("JSON").Format(query.Properties, rows, CultureInfo.InvariantCulture)));
                Assert.Equal(2, json.Count);
                Assert.Equal("LAB-002", (string)json[0]["MachineName"]);

                // An enum value is shown under its stored member's name, not a later alias's.
                var state = new List<QueryProperty> { new QueryProperty("MachineName"), new QueryProperty("EnrollementState") };
                var states = Encoding.UTF8.GetString(new ReportingExportFormatter("JSON").Format(state, new QueryBuilderAgent(context.Transaction.Session, new ReportingQuery("agents") { Properties = state, Filter = query.Filter }).GetData<object>(), CultureInfo.InvariantCulture));
                Assert.Contains("\"Enrolled\"", states);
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
