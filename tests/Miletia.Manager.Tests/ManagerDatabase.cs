using System;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Web;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine;
using Miletia.Tests;
using Xunit;

namespace Miletia.Manager.Tests
{
    /// <summary>
    /// A database of its own on the MariaDB that .ci/mariadb.sh starts (settings from the
    /// environment or its env file), the DAO on it, and the web manager's application as far as
    /// Miletia.Manager's engines ask it: the licence manager (the code's own licence rules, nothing given) and
    /// automatic enrolment switched on.
    /// </summary>
    public sealed class ManagerDatabase
    {
        public TestApplication Application { get; }

        public ManagerDatabase()
        {
            TestDatabase.Create(TestDatabase.Name("manager"));
            DaoHelper.InitializeHelper();

            DaoManagerConfiguration.SaveConfig("enroll_auto", true);
            DaoManagerConfiguration.SetConfig("enroll_auto", "true");
            Application = new TestApplication();
            // The web server of App.config, read once as the web manager reads it at start.
            Assert.IsType<TestServer>(Miletia.Web.Server.Administration.ServerAdministration.GetServerAdministration());
        }
    }

    /// <summary>
    /// The running web application as Miletia.Manager sees it (GlobalCommon.Instance) with the licence manager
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
