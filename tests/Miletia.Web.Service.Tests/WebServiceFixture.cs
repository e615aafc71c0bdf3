using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Miletia.AccountEngine;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Tests;
using Xunit;

namespace Miletia.Web.Service.Tests
{
    /// <summary>
    /// A new database on the MariaDB of .ci/mariadb.sh holding a web service user and three agents (one removed),
    /// stored through the DAO, and the web service started on it by run/start-webservice.
    /// </summary>
    public sealed class WebServiceFixture : IDisposable
    {
        public const int Port = 18180;
        public const string Login = "reporter";
        public const string Password = "Report-2026";

        private readonly string database = TestDatabase.UniqueName("miletia_ws_");
        private readonly string runDirectory = Path.Combine(Path.GetTempPath(), "miletia-ws-tests-" + Guid.NewGuid().ToString("N"));

        public string[] Agents { get; } = { "ws-pc-1", "ws-pc-2" };

        public string RemovedAgent { get; } = "ws-pc-removed";

        public WebServiceFixture()
        {
            TestDatabase.Create(database);
            DaoHelper.InitializeHelper();

            using (var context = DaoContext.Create())
            {
                context.Create<DaoUser>().SaveOrUpdate(new UserPoco
                {
                    Login = Login,
                    Password = AccountManager.Sha256Encrypt(Password),
                    Origin = UserPoco.UserOrigin.Local,
                    IsActivate = true,
                    CreateDate = DateTime.Now
                });
                foreach (var name in Agents)
                {
                    StoreAgent(context, new AgentPoco(Guid.NewGuid()) { MachineName = name });
                }
                StoreAgent(context, new AgentPoco(Guid.NewGuid()) { MachineName = RemovedAgent, Removed = true });
            }

            Directory.CreateDirectory(runDirectory);
            Assert.Contains("http://127.0.0.1:" + Port + "/", StartWebService(""));
        }

        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// A client sending the given Basic credentials.
        /// </summary>
        public HttpClient Client(string login, string password)
        {
            var client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(3) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(login + ":" + password)));
            return client;
        }

        // As the manager stores an agent that says hello: the agent, its last pulse and the pulse row joining them.
        private static void StoreAgent(DaoContext context, AgentPoco agent)
        {
            context.Create<DaoAgent>().Save(agent);
            var pulse = new LastPulsePoco(agent) { LastPulse = DateTime.UtcNow, IsOnline = true };
            context.Create<DaoLastPulse>().Save(pulse);
            context.Create<DaoAgentPulse>().Save(new AgentPulsePoco { Agent = agent, PulseInfo = pulse });
        }

        private string StartWebService(string argument)
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "run")))
            {
                directory = directory.Parent;
            }
            var log = Path.Combine(runDirectory, "start-webservice" + argument + ".log");
            var start = new ProcessStartInfo("bash", $"-c \"exec '{directory.FullName}/run/start-webservice' {argument} > '{log}' 2>&1\"") { UseShellExecute = false };
            start.EnvironmentVariables["MILETIA_WS_PORT"] = Port.ToString();
            start.EnvironmentVariables["MILETIA_WS_RUN_DIR"] = runDirectory;
            start.EnvironmentVariables["MILETIA_DB"] = database;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, File.ReadAllText(log));
            }
            return File.ReadAllText(log);
        }

        public void Dispose()
        {
            StartWebService("stop");
            DaoHelper.CurrentHelper?.SessionFactory.Close();
            TestDatabase.Drop(database);
            Directory.Delete(runDirectory, true);
        }
    }

    [CollectionDefinition("WebService")]
    public class WebServiceCollection : ICollectionFixture<WebServiceFixture>
    {
    }
}
