using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Dao;
using MySqlConnector;

namespace Miletia.Server.Services.Tests
{
    /// <summary>
    /// Points the DAO at the MariaDB that .ci/mariadb.sh starts (settings from the environment or
    /// from its env file), in a database of its own, and builds the schema once.
    /// </summary>
    public sealed class MariaDbFixture
    {
        public MariaDbFixture()
        {
            var settings = ReadSettings();
            var server = $"Server={settings["DB_HOST"]};Port={settings["DB_PORT"]};User ID={settings["DB_USER"]};Password={settings["DB_PASSWORD"]}";
            var database = settings["DB_NAME"] + "_services";
            using (var connection = new MySqlConnection(server))
            {
                connection.Open();
                using (var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`", connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // The DAO's shipped settings, pointed at this database (default_catalog keeps the
            // schema lookup in it).
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml");
            var text = File.ReadAllText(config);
            var from = text.IndexOf("Server=", StringComparison.Ordinal);
            var to = text.IndexOf("</property>", from, StringComparison.Ordinal);
            text = text.Substring(0, from) + $"{server};Database={database};GuidFormat=Binary16" + text.Substring(to);
            File.WriteAllText(config, text.Contains("default_catalog") ? text : text.Replace("</session-factory>", $"<property name=\"default_catalog\">{database}</property></session-factory>"));
            DaoHelper.InitializeHelper();
        }

        private static IDictionary<string, string> ReadSettings()
        {
            var result = new Dictionary<string, string>();
            var file = Path.Combine(Environment.GetEnvironmentVariable("DB_DIR") ?? "/tmp/mariadb-ci", "env");
            if (File.Exists(file))
            {
                foreach (var pair in File.ReadAllText(file).Replace("export", string.Empty).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    result[parts[0]] = parts[1];
                }
            }
            foreach (var key in new[] { "DB_HOST", "DB_PORT", "DB_NAME", "DB_USER", "DB_PASSWORD" })
            {
                result[key] = Environment.GetEnvironmentVariable(key) ?? (result.ContainsKey(key) ? result[key] : null);
            }
            return result;
        }
    }
}
