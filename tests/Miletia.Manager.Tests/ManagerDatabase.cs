using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Web;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine;
using MySqlConnector;
using Xunit;

namespace Miletia.Manager.Tests
{
    /// <summary>
    /// A database of its own on the MariaDB that .ci/mariadb.sh starts (settings from the
    /// environment or its env file), the DAO on it, and the web manager's application as far as
    /// 004's engines ask it: the licence manager (the code's own licence rules, nothing given) and
    /// automatic enrolment switched on.
    /// </summary>
    public sealed class ManagerDatabase
    {
        public TestApplication Application { get; }

        public ManagerDatabase()
        {
            var settings = ReadEnv(Environment.GetEnvironmentVariable("DB_DIR") ?? "/tmp/mariadb-ci", "DB_HOST", "DB_PORT", "DB_NAME", "DB_USER", "DB_PASSWORD");
            var server = $"Server={settings["DB_HOST"]};Port={settings["DB_PORT"]};User ID={settings["DB_USER"]};Password={settings["DB_PASSWORD"]}";
            var database = settings["DB_NAME"] + "_manager";
            using (var connection = new MySqlConnection(server))
            {
                connection.Open();
                using (var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`", connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // default_catalog keeps the schema lookup in this database: other databases of the
            // same server may hold tables of the same names.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml"),
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<hibernate-configuration xmlns=""urn:nhibernate-configuration-2.2"">
  <session-factory>
    <property name=""dialect"">NHibernate.Dialect.MySQL5Dialect</property>
    <property name=""connection.driver_class"">NHibernate.Driver.MySqlConnector.MySqlConnectorDriver, NHibernate.Driver.MySqlConnector</property>
    <property name=""connection.connection_string"">{server};Database={database};GuidFormat=Binary16</property>
    <property name=""current_session_context_class"">thread_static</property>
    <property name=""default_catalog"">{database}</property>
  </session-factory>
</hibernate-configuration>");
            DaoHelper.InitializeHelper();

            DaoManagerConfiguration.SaveConfig("enroll_auto", true);
            DaoManagerConfiguration.SetConfig("enroll_auto", "true");
            Application = new TestApplication();
            // The web server of App.config, read once as the web manager reads it at start.
            Assert.IsType<TestServer>(Miletia.Web.Server.Administration.ServerAdministration.GetServerAdministration());
        }

        private static IDictionary<string, string> ReadEnv(string directory, params string[] keys)
        {
            var result = new Dictionary<string, string>();
            var file = Path.Combine(directory, "env");
            if (File.Exists(file))
            {
                foreach (var pair in File.ReadAllText(file).Replace("export", string.Empty).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    result[parts[0]] = parts[1];
                }
            }
            foreach (var key in keys)
            {
                result[key] = Environment.GetEnvironmentVariable(key) ?? (result.ContainsKey(key) ? result[key] : null);
            }
            return result;
        }

        /// <summary>
        /// Polls a condition until it holds or the time is up.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(200);
            }
            return condition();
        }
    }

    /// <summary>
    /// The running web application as 004 sees it (GlobalCommon.Instance) with the licence manager
    /// registered, as the web manager registers it at start.
    /// </summary>
    public sealed class TestApplication : GlobalCommon
    {
        public LicenseManager LicenseManager { get; }

        public TestApplication()
        {
            LicenseManager = LicenseManager.CreateInstance();
            LicenseManager.Start();
            RegisterEngine(LicenseManager);
        }

        public override string DownloadUrl => "https://localhost/download";

        public override string GetServerUrl() => "https://localhost";

        public override void AddAgent(AgentInfo agentInfo)
        {
        }

        public override void SynchronizeAgent(Guid agentIdentifier)
        {
        }

        public override void AddCommand(ICommand<IModelCommand> command, bool notify)
        {
        }
    }

    [CollectionDefinition("Manager database")]
    public class ManagerDatabaseCollection : ICollectionFixture<ManagerDatabase>
    {
    }
}
