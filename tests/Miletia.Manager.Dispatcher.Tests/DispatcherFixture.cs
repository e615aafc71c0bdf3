using System;
using System.Collections.Generic;
using System.IO;
using Miletia.Dao;
using Miletia.Engine.Pulse;
using Miletia.Manager.Dispatcher.Extensions;
using Miletia.Web.Manager.Extension;
using MySqlConnector;
using Xunit;

namespace Miletia.Manager.Dispatcher.Tests
{
    /// <summary>
    /// A database of its own on the MariaDB of .ci (settings from the environment or
    /// /tmp/mariadb-ci/env), and the dispatcher extension loaded as the web manager loads it:
    /// added to the extensions loader, then configured, which registers the server's own device.
    /// </summary>
    public sealed class DispatcherFixture
    {
        public TestManager Manager { get; } = new TestManager();

        public DispatcherExtension Dispatcher { get; }

        public DispatcherFixture()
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
            Func<string, string, string> get = (key, fallback) => Environment.GetEnvironmentVariable(key) ?? (settings.ContainsKey(key) ? settings[key] : fallback);
            var server = $"Server={get("DB_HOST", "127.0.0.1")};Port={get("DB_PORT", "3306")};User ID={get("DB_USER", "miletia")};Password={get("DB_PASSWORD", "miletia-ci")}";
            var database = get("DB_NAME", "miletia") + "_dispatcher";
            using (var connection = new MySqlConnection(server))
            {
                connection.Open();
                using (var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`", connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // default_catalog keeps the schema lookup in this database.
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

            // The manager adapters are named by the server's Miletia.config.xml, read from the
            // current directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Dispatcher = new DispatcherExtension(Manager);
            ExtensionsLoader.Instance.AddExtension(Dispatcher);
            ExtensionsLoader.Instance.InitializeExtensions();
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
    /// The web manager as its extensions see it: a pulse engine and the extensions loader.
    /// </summary>
    public sealed class TestManager : IManager
    {
        public PulseEngine PulseEngine { get; } = new ManagerPulse();

        public IExtensionLoader Extensions => ExtensionsLoader.Instance;

        private sealed class ManagerPulse : PulseEngine
        {
            public ManagerPulse() : base("dispatcher-tests", 5000)
            {
            }
        }
    }

    [CollectionDefinition("Dispatcher")]
    public class DispatcherCollection : ICollectionFixture<DispatcherFixture>
    {
    }
}
