using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Dao;
using MySqlConnector;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    /// <summary>
    /// A database of its own on the MariaDB that .ci/mariadb.sh starts (settings from the
    /// environment or its env file), with the schema built once by the DAO.
    /// </summary>
    public sealed class EngineDatabase
    {
        public EngineDatabase()
        {
            var settings = ReadEnv(Environment.GetEnvironmentVariable("DB_DIR") ?? "/tmp/mariadb-ci", "DB_HOST", "DB_PORT", "DB_NAME", "DB_USER", "DB_PASSWORD");
            var server = $"Server={settings["DB_HOST"]};Port={settings["DB_PORT"]};User ID={settings["DB_USER"]};Password={settings["DB_PASSWORD"]}";
            var database = settings["DB_NAME"] + "_engines";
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
        }

        /// <summary>
        /// Values of an env file written by the .ci scripts, overridden by the environment.
        /// </summary>
        public static IDictionary<string, string> ReadEnv(string directory, params string[] keys)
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

    [CollectionDefinition("Engines database")]
    public class EngineDatabaseCollection : ICollectionFixture<EngineDatabase>
    {
    }
}
