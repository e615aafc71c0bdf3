using System;
using System.IO;
using Miletia.Dao;
using Miletia.Engine.Pulse;
using Miletia.Manager.Dispatcher.Extensions;
using Miletia.Web.Manager.Extension;
using Miletia.Tests;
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
            TestDatabase.Create(TestDatabase.Name("dispatcher"));
            DaoHelper.InitializeHelper();

            // The manager adapters are named by the server's Miletia.config.xml, read from the
            // current directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Dispatcher = new DispatcherExtension(Manager);
            ExtensionsLoader.Instance.AddExtension(Dispatcher);
            ExtensionsLoader.Instance.InitializeExtensions();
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
