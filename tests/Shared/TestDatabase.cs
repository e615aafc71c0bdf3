using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Miletia.Tests
{
    /// <summary>
    /// What the test projects share: the settings the .ci scripts write, a database of a test's own on the
    /// MariaDB that .ci/mariadb.sh starts, and polling. Linked into each test project that needs it.
    /// </summary>
    public static class TestDatabase
    {
        private static readonly IDictionary<string, string> Settings =
            ReadEnv(Environment.GetEnvironmentVariable("DB_DIR") ?? "/tmp/mariadb-ci", "DB_HOST", "DB_PORT", "DB_NAME", "DB_USER", "DB_PASSWORD");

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

        private static string Setting(string key, string fallback) => Settings[key] ?? fallback;

        /// <summary>
        /// The database of the .ci settings with a suffix of the test project's own.
        /// </summary>
        public static string Name(string suffix) => Setting("DB_NAME", "miletia") + "_" + suffix;

        /// <summary>
        /// A name no other run uses, for a database dropped after the tests.
        /// </summary>
        public static string UniqueName(string prefix) => prefix + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public static string ConnectionString(string database) =>
            $"Server={Setting("DB_HOST", "127.0.0.1")};Port={Setting("DB_PORT", "3306")};Database={database};User ID={Setting("DB_USER", "miletia")};Password={Setting("DB_PASSWORD", "miletia-ci")};GuidFormat=Binary16";

        /// <summary>
        /// Makes the database anew and points the DAO's shipped hibernate.cfg.xml (in the test's bin) at it.
        /// default_catalog keeps the schema lookup in it: other databases of the server hold tables of the same names.
        /// </summary>
        public static void Create(string database)
        {
            Execute(string.Empty, $"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`");
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml");
            var text = Regex.Replace(File.ReadAllText(config), "Server=[^<]*", ConnectionString(database));
            text = Regex.Replace(text, "\\s*<property name=\"default_catalog\">[^<]*</property>", string.Empty);
            File.WriteAllText(config, text.Replace("</session-factory>", $"<property name=\"default_catalog\">{database}</property></session-factory>"));
        }

        public static void Drop(string database) => Execute(string.Empty, $"DROP DATABASE IF EXISTS `{database}`");

        public static long Scalar(string database, string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString(database)))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                {
                    return Convert.ToInt64(command.ExecuteScalar());
                }
            }
        }

        private static void Execute(string database, string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString(database)))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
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
}
