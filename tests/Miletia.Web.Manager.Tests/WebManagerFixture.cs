using System;
using System.IO;
using System.Text.RegularExpressions;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine;
using Miletia.Web.Server.Administration;
using MySqlConnector;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The web manager as its start leaves it for the agent handlers: a new database on the
    /// MariaDB of .ci/mariadb.sh (settings from DB_* variables) opened by the DAO with the licence
    /// engine, and the application (Global) holding that engine.
    /// </summary>
    public sealed class WebManagerFixture : IDisposable
    {
        public string DatabaseName { get; } = "miletia_web_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public Global Application { get; }

        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        public string ConnectionString(string database) =>
            $"Server={Env("DB_HOST", "127.0.0.1")};Port={Env("DB_PORT", "3306")};Database={database};User ID={Env("DB_USER", "miletia")};Password={Env("DB_PASSWORD", "miletia-ci")};GuidFormat=Binary16";

        public WebManagerFixture()
        {
            Execute(ConnectionString(""), "CREATE DATABASE `" + DatabaseName + "`");

            // The shipped hibernate.cfg.xml, pointed at this database (default_catalog keeps the
            // schema lookup there: other databases of the server hold tables of the same names).
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml");
            var text = Regex.Replace(File.ReadAllText(config), "Server=[^<]*", ConnectionString(DatabaseName));
            text = Regex.Replace(text, "\\s*<property name=\"default_catalog\">[^<]*</property>", string.Empty)
                .Replace("</session-factory>", "<property name=\"default_catalog\">" + DatabaseName + "</property></session-factory>");
            File.WriteAllText(config, text);

            // The web server of App.config, read once as the web manager's start reads it.
            Assert.NotNull(ServerAdministration.GetServerAdministration());
            var licenseManager = LicenseManager.CreateInstance();
            DaoHelper.InitializeHelper(licenseManager);
            Application = new TestApplication(licenseManager);
        }

        public void SetConfig(string key, string value)
        {
            using (var context = DaoContext.Create())
            {
                var configuration = context.CreateManagerConfiguration();
                configuration.LoadOrReloadConfiguration();
                DaoManagerConfiguration.SetConfig(key, value);
                configuration.SaveCurrentConfiguration();
            }
        }

        public long Scalar(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString(DatabaseName)))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                {
                    return Convert.ToInt64(command.ExecuteScalar());
                }
            }
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            DaoHelper.CurrentHelper?.SessionFactory.Close();
            Execute(ConnectionString(""), "DROP DATABASE IF EXISTS `" + DatabaseName + "`");
        }

        /// <summary>
        /// The application with the engines its start registers for the handlers.
        /// </summary>
        private sealed class TestApplication : Global
        {
            public TestApplication(params object[] engines)
            {
                foreach (var engine in engines)
                {
                    RegisterEngine(engine);
                }
            }
        }
    }

    [CollectionDefinition("WebManager")]
    public class WebManagerCollection : ICollectionFixture<WebManagerFixture>
    {
    }
}
