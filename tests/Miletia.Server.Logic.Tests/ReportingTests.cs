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
using MySqlConnector;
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
                dao.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "LAB-001", Domain = "lab" });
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
            var settings = new Dictionary<string, string>();
            var file = Path.Combine(Environment.GetEnvironmentVariable("DB_DIR") ?? "/tmp/mariadb-ci", "env");
            if (File.Exists(file))
            {
                foreach (var pair in File.ReadAllText(file).Replace("export", string.Empty).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    settings[parts[0]] = parts[1];
                }
            }
            string Setting(string key) => Environment.GetEnvironmentVariable(key) ?? (settings.ContainsKey(key) ? settings[key] : null);
            var server = $"Server={Setting("DB_HOST")};Port={Setting("DB_PORT")};User ID={Setting("DB_USER")};Password={Setting("DB_PASSWORD")}";
            var database = Setting("DB_NAME") + "_logic";
            using (var connection = new MySqlConnection(server))
            {
                connection.Open();
                using (var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml");
            var text = File.ReadAllText(config);
            var from = text.IndexOf("Server=", StringComparison.Ordinal);
            var to = text.IndexOf("</property>", from, StringComparison.Ordinal);
            text = text.Substring(0, from) + $"{server};Database={database};GuidFormat=Binary16" + text.Substring(to);
            File.WriteAllText(config, text.Contains("default_catalog") ? text : text.Replace("</session-factory>", $"<property name=\"default_catalog\">{database}</property></session-factory>"));
            DaoHelper.InitializeHelper();
            return true;
        });

        public static void Initialize() => _ = Initialized.Value;
    }
}
