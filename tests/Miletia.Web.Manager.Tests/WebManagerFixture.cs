using System;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine;
using Miletia.Web.Server.Administration;
using Miletia.Tests;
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
        public string DatabaseName { get; } = TestDatabase.UniqueName("miletia_web_");

        public Global Application { get; }

        public WebManagerFixture()
        {
            TestDatabase.Create(DatabaseName);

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

        public long Scalar(string sql) => TestDatabase.Scalar(DatabaseName, sql);

        public void Dispose()
        {
            // The scheduling engine the tasks tests start has no stop of its own; its Quartz
            // threads would keep the test domain from unloading.
            foreach (var quartz in new Quartz.Impl.StdSchedulerFactory().GetAllSchedulers().Result)
            {
                quartz.Shutdown(false).Wait();
            }
            DaoHelper.CurrentHelper?.SessionFactory.Close();
            TestDatabase.Drop(DatabaseName);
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
