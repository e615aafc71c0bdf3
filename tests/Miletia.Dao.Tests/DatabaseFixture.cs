using System;
using System.Collections.Generic;
using System.IO;
using MySqlConnector;
using Miletia.Manager.Common.Monitoring;
using Xunit;

namespace Miletia.Dao.Tests
{
    /// <summary>
    /// Creates an empty database on the MariaDB of .ci/mariadb.sh (settings from DB_* variables),
    /// points the shipped hibernate.cfg.xml at it and initializes the DAO once for all tests.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        public string DatabaseName { get; } = "miletia_test_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public RecordingMonitoringEngine MonitoringEngine { get; } = new RecordingMonitoringEngine();

        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        public string ConnectionString(string database) =>
            $"Server={Env("DB_HOST", "127.0.0.1")};Port={Env("DB_PORT", "3306")};Database={database};User ID={Env("DB_USER", "miletia")};Password={Env("DB_PASSWORD", "miletia-ci")};GuidFormat=Binary16";

        public DatabaseFixture()
        {
            Execute(ConnectionString(""), "CREATE DATABASE `" + DatabaseName + "`");

            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml");
            var text = File.ReadAllText(config);
            var start = text.IndexOf("Server=", StringComparison.Ordinal);
            var end = text.IndexOf("</property>", start, StringComparison.Ordinal);
            // default_catalog keeps the schema lookup in this database: other databases of the
            // same server (the server's own) may hold tables with the same names.
            File.WriteAllText(config, text.Substring(0, start) + ConnectionString(DatabaseName) + text.Substring(end)
                .Replace("</session-factory>", "<property name=\"default_catalog\">" + DatabaseName + "</property></session-factory>"));

            DaoHelper.InitializeHelper(MonitoringEngine);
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
    }

    public sealed class RecordingMonitoringEngine : IMonitoringEngine
    {
        public List<object[]> Calls { get; } = new List<object[]>();

        public void Process(params object[] parameters)
        {
            Calls.Add(parameters);
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
