using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using Miletia.Common.Mqtt;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Dao;
using Miletia.Dao.Models.Monitoring;
using Miletia.Dao.Models.PatchManagement.WindowsUpdate;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Repository.WebService;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Web.Api.Handler;
using Miletia.Web.Manager.Controllers;
using Newtonsoft.Json;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// Screens whose SQL was written for SQL Server, opened on MariaDB with stored data.
    /// </summary>
    [Collection("WebManager")]
    public class MariaDbScreensTests
    {
        private readonly WebManagerFixture _manager;

        public MariaDbScreensTests(WebManagerFixture manager)
        {
            _manager = manager;
            Miletia.Web.Server.Administration.ServerAdministration.GetServerAdministration();
            _manager.SetConfig("2fa_required", "false");
        }

        /// <summary>
        /// An enrolled agent of a new group, with its pulse rows as an agent's hello stores them.
        /// </summary>
        private static AgentPoco StoreAgent(string name, Action<AgentPoco> fill = null)
        {
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var group = new GroupManual { Name = name + "-group", Parent = daoGroup.GetRootGroup(), Level = 1 };
                daoGroup.Save(group);
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = name, EnrollementState = EnrollementState.Enrolled, DeviceAgentVersion = "9.0" };
                agent.UpdateGroupAfterMove(group);
                fill?.Invoke(agent);
                context.Create<DaoAgent>().Save(agent);
                var pulse = new LastPulsePoco { agent_Id = agent.Id, LastPulse = DateTime.Now, IsOnline = true, CurrentUser = new UserInfo { Username = "alice" } };
                context.Create<DaoLastPulse>().Save(pulse);
                context.Create<DaoAgentPulse>().Save(new AgentPulsePoco { Agent = agent, PulseInfo = pulse });
                return agent;
            }
        }

        private static IPrincipal User(string login, params string[] roles) => new GenericPrincipal(new GenericIdentity(login, "Forms"), roles);

        [Fact]
        public void IncidentsListCountsEachIncidentInSeconds()
        {
            var agent = StoreAgent("pc-incident");
            using (var context = DaoContext.Create())
            {
                var rule = new MonitoringRulePoco { Guid = Guid.NewGuid(), Name = "mdb-rule", Enabled = true };
                var daoIncident = context.Create<DaoIncidentManagement>();
                daoIncident.Save(new IncidentManagementPoco { Agent = agent, MonitoringRule = rule, StartDate = new DateTime(2026, 12, 1, 10, 0, 0), EndDate = new DateTime(2026, 12, 1, 10, 5, 0), Status = IncidentManagementStatus.Closed });
                daoIncident.Save(new IncidentManagementPoco { Agent = agent, MonitoringRule = rule, StartDate = DateTime.UtcNow.AddMinutes(-2), EndDate = DateTime.MinValue, Status = IncidentManagementStatus.Open });
            }
            TasksControllerTests.SignIn(_manager, "mdb-incidents", out var sessionId);

            var grid = (JsonGrid)Assert.IsType<JsonResult>(MvcCall.Invoke<MonitoringController>(_manager.Application, "GetMonitoringIncidents", "GET", User("mdb-incidents", "monitoring_right_view"), sessionId,
                "page", "1", "rows", "20", "sidx", "StartDate", "sord", "asc", "filters", "")).Data;
            var durations = ((IEnumerable)grid.rows).Cast<IncidentManagementModel>().Where(x => x.Hostname == "pc-incident").Select(x => x.Duration).ToList();

            Assert.Equal(TimeSpan.FromMinutes(5), durations[0]);
            // An open incident counts up to now.
            Assert.InRange(durations[1].TotalSeconds, 115, 300);
        }

        private sealed class ApiRequest : SimpleWorkerRequest
        {
            private readonly string _authorization;

            public ApiRequest(string path, string query, string authorization, TextWriter output)
                : base("/", AppDomain.CurrentDomain.BaseDirectory, path, query, output)
            {
                _authorization = authorization;
            }

            public override string GetKnownRequestHeader(int index) => index == HeaderAuthorization ? _authorization : base.GetKnownRequestHeader(index);
        }

        [Fact]
        public void UpdatesOfAGroupAreTakenOnlyWhenItsAgentsTookThem()
        {
            AccountControllerTests.StoreUser("mdb-api", "Mdb-api-pass-1");
            var agent = StoreAgent("pc-updates");
            using (var context = DaoContext.Create())
            {
                var dao = context.Create<DaoPatchManagement>();
                foreach (var taken in new[] { true, false })
                {
                    var update = new UpdatePoco { Identifier = Guid.NewGuid(), DeploymentAction = DeploymentAction.Installation, LastDeploymentChangeTime = DateTime.UtcNow };
                    dao.Save(update);
                    dao.Save(new AgentUpdatePoco(agent, update) { Status = AgentUpdateStatus.Found, Taken = taken });
                }
            }

            var output = new StringWriter();
            var context2 = new HttpContext(new ApiRequest("api/patch-management/windows-update/updates", "rows=10&page=1&groupId=" + agent.Group.Id,
                "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("mdb-api:Mdb-api-pass-1")), output));
            new WebApiHandler().ProcessRequest(context2);
            context2.Response.Flush();

            Assert.True(context2.Response.StatusCode == 200, output.ToString());
            var rows = JsonConvert.DeserializeAnonymousType(output.ToString(), new { rows = new[] { new { Taken = false, Agents = 0 } } }).rows;
            Assert.Equal(new[] { false, true }, rows.Select(x => x.Taken).OrderBy(x => x));
        }

        [Fact]
        public void DeviceInfoComparesTheAgentVersionWithTheMinimumByNumber()
        {
            var agents = new[] { "10.0.0.0", "2.3.0.0" }.Select(v => StoreAgent("pc-pm-" + v, x => x.DeviceAgentVersion = v)).ToList();
            TasksControllerTests.SignIn(_manager, "mdb-pm", out var sessionId);

            var ready = agents.Select(a => ((DeviceInfoPoco)Assert.IsType<PartialViewResult>(MvcCall.Invoke<PatchManagementController>(_manager.Application, "GetDeviceInfo", "GET",
                User("mdb-pm", "patch_management_right"), sessionId, "deviceId", a.AgentIdentifier.ToString())).Model).PatchManagementReady);
            Assert.Equal(new[] { true, false }, ready);
        }

        [Fact]
        public void BuiltInLayoutsExportTheStoredDevices()
        {
            StoreAgent("pc-export", x => x.Inventory = new InventoryPoco { OperatingSystem = new OperatingSystemPoco { OsName = "Windows 11 Pro" } });
            using (var context = DaoContext.Create())
            {
                // As the web manager's start stores them.
                var initializer = typeof(Global).Assembly.GetType("Miletia.Web.Manager.Engine.ReportingInitializer");
                initializer.GetMethod("InitLockedLayouts").Invoke(null, new object[] { context.Create<DaoRequest>() });
                initializer.GetMethod("InitLockedFilters").Invoke(null, new object[] { context.Create<DaoRequest>() });
                context.Create<DaoSqlFunction>().SaveSpecificFunctions();
            }
            TasksControllerTests.SignIn(_manager, "mdb-export", out var sessionId);
            var user = User("mdb-export", "superadmin_right");
            ActionResult Export(string layout) => MvcCall.Invoke<ReportingController>(_manager.Application, "GetExportFileName", "POST", user, sessionId,
                "entity", "Agent", "name", layout, "layout", layout, "filter", layout + "_Filter", "format", "CSV");

            foreach (var layout in new[] { "QueryTemplate_DevicesListHardwareInfo", "QueryTemplate_DevicesListSoftwareInfo", "QueryTemplate_DevicesListCheckInInfo", "QueryTemplate_DevicesListTaskStatusInfo", "QueryTemplate_DevicesListPatchManagement" })
            {
                Assert.IsType<string>(Assert.IsType<JsonResult>(Export(layout)).Data);
            }
            var file = (string)Assert.IsType<JsonResult>(Export("QueryTemplate_DevicesList")).Data;
            var csv = Encoding.UTF8.GetString(((MemoryStream)Assert.IsType<FileStreamResult>(MvcCall.Invoke<ReportingController>(_manager.Application, "GetFile", "GET", user, sessionId, "name", file)).FileStream).ToArray());

            Assert.Contains("pc-export;", csv);
            Assert.Contains("Windows 11 Pro", csv);
        }

        [Fact]
        public void DevicesListShowsTheCountersAndUserOfTheAgentsJson()
        {
            var agent = StoreAgent("pc-json");
            using (var context = DaoContext.Create())
            {
                // A monitoring rule gives the list its rule column.
                context.Create<DaoMonitoringRule>().Save(new MonitoringRulePoco { Guid = Guid.NewGuid(), Name = "mdb-column-rule", Enabled = true });
                context.Create<DaoPatchManagement>().Save(new PatchManagementAgentInfoPoco
                {
                    Agent = agent,
                    AvailableUpdates = new AvailableUpdatesDetails { SoftwareRecommended = 2, SoftwareOptional = 1, DriverRecommended = 4, DriverOptional = 8 }
                });
            }
            TasksControllerTests.SignIn(_manager, "mdb-devices", out var sessionId);
            var user = User("mdb-devices", "multiView_right");
            MvcCall.Invoke<DevicesController>(_manager.Application, "GetDevicesList", "POST", user, sessionId, "queryId", "0");
            var columns = new[] { "CurrentUser", "RecommendedUpdatesAvailable", "OptionalUpdatesAvailable", "SoftwareUpdatesAvailable", "DriverUpdatesAvailable" };
            foreach (var column in columns)
            {
                MvcCall.Invoke<DevicesController>(_manager.Application, "AddColumnToDevicesList", "POST", user, sessionId, "property", column);
            }

            var grid = (JsonGridWithUserData)Assert.IsType<JsonResult>(MvcCall.Invoke<DevicesController>(_manager.Application, "GetDevicesList", "GET", user, sessionId,
                "rows", "10", "page", "1", "sidx", "MachineName", "sord", "asc", "groupId", agent.Group.Id.ToString())).Data;
            var row = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>[]>(JsonConvert.SerializeObject(grid.rows)).Single();

            Assert.Equal(new object[] { "alice", 6L, 9L, 3L, 12L }, columns.Select(x => row[x]));
        }

        [Fact]
        public void CustomFieldTypesAreListedOnceEachWithTheirText()
        {
            TasksControllerTests.SignIn(_manager, "mdb-fields", out var sessionId);

            var types = JsonConvert.SerializeObject(Assert.IsType<JsonResult>(MvcCall.Invoke<LibraryController>(_manager.Application, "GetCustomFieldTypes", "POST", User("mdb-fields", "resources_right"), sessionId)).Data);
            var list = JsonConvert.DeserializeAnonymousType(types, new[] { new { fieldName = "", fieldValue = "" } });

            Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, list.Select(x => x.fieldValue));
            Assert.DoesNotContain(list, x => string.IsNullOrEmpty(x.fieldName));
        }
    }
}
