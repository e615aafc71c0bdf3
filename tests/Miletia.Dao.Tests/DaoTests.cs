using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Inventory;
using Miletia.Common.ConnectionLauncher;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Dao.Adapter;
using Miletia.Dao.Adapter.WebService;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Grids;
using Miletia.Dao.Purge;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebService;
using Miletia.Dao.Utils;
using Miletia.Dao.Wrapper;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.Tests;
using Xunit;

namespace Miletia.Dao.Tests
{
    [Collection("Database")]
    public class DaoTests
    {
        private readonly DatabaseFixture _database;

        public DaoTests(DatabaseFixture database)
        {
            _database = database;
        }

        [Fact]
        public void InitializeHelperCreatesTheSchemaOnAnEmptyDatabase()
        {
            Assert.Equal(3, _database.Scalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('wp_agent', 'wp_group', 'wp_task')"));
        }

        [Fact]
        public void AgentGroupAndTaskSavedThroughRepositoriesReadBack()
        {
            var identifier = Guid.NewGuid();
            int groupId, taskId;
            using (var context = DaoContext.Create())
            {
                var group = new GroupManual { Name = "Lab" };
                context.Create<DaoGroupManual>().Save(group);
                context.Create<DaoAgent>().Save(new AgentPoco(identifier) { MachineName = "pc-1", Group = group });
                var task = new TaskPoco { Name = "Inventory" };
                context.Create<DaoTask>().Save(task);
                groupId = group.Id;
                taskId = task.Id;
            }

            using (var context = DaoContext.Create(true))
            {
                var agent = context.Create<DaoAgent>().Get(identifier);
                Assert.Equal("pc-1", agent.MachineName);
                Assert.Equal(groupId, agent.Group.Id);
                Assert.Equal("Lab", context.Create<DaoGroupManual>().Get(groupId).Name);
                Assert.Equal("Inventory", context.Create<DaoTask>().Get(taskId).Name);
            }
        }

        // Saves a new agent of this build's version, then parses an agent's answer for it as the
        // handler does.
        private static Guid SaveAgentAndParse(string machineName, object answer)
        {
            var identifier = Guid.NewGuid();
            using (var context = DaoContext.Create())
            {
                context.Create<DaoAgent>().Save(new AgentPoco(identifier) { MachineName = machineName, DeviceAgentVersion = "2.38.8.0" });
            }
            using (var context = DaoContext.Create())
            {
                var agent = context.Create<DaoAgent>().Get(identifier);
                Assert.True(AdapterFactory.GetManagerAdapter(agent, context.Transaction).Parser.Parse(agent, answer));
            }
            return identifier;
        }

        [Fact]
        public void InventoryAnswerIsMergedIntoTheInventoryTheAgentWasSavedWith()
        {
            // A partial answer, as the macOS agent's: a processor and a board, no bios, disks or software.
            var hardware = new HardwareInformationModel();
            hardware.HardwareModelsList.Add(new ProcessorModel { Type = "Apple M2" });
            hardware.HardwareModelsList.Add(new BaseBoardModel { Manufacturer = "Apple", Model = "Mac14,2" });
            var answer = new ExportInventoryModel();
            answer.Commands.Add(new HardwareInformationCommand { Model = hardware });
            var identifier = SaveAgentAndParse("mac-1", answer);

            using (var context = DaoContext.Create(true))
            {
                Assert.Equal("Apple M2", context.Create<DaoAgent>().Get(identifier).Inventory.Processors.Single().Model);
                Assert.Equal("Mac14,2", context.Create<DaoAgent>().Get(identifier).Inventory.MotherBoard.Model);
            }
        }

        [Fact]
        public void ConnectionAddedByAConfigurationAnswerIsKept()
        {
            var connections = new ConfigurationConnectionsModel { new ConfigurationConnectionModel { ConnectionName = "Desk1", ConnectionType = ConnectionType.RDP, Action = ActionConnection.Add, Password = "secret" } };
            var answer = new ExportConfigurationModel();
            answer.Commands.Add(new ConfigurationConnectionCommand { Model = connections });
            var identifier = SaveAgentAndParse("pc-3", answer);

            using (var context = DaoContext.Create(true))
            {
                Assert.Equal("Desk1", context.Create<DaoAgent>().Get(identifier).Connections.Single().ConnectionName);
            }
        }

        [Fact]
        public void StoredRequestSavedWithoutItsFilterLosesIt()
        {
            var model = new RequestModel { Name = "Lab devices", Entity = RequestEntity.Agent, Criteria = new Criterion { Field = "Agent.MachineName", Operator = CriterionOperator.Equals, Value = "pc-1" } };
            var adapter = new WebServiceAdapter();
            using (var context = DaoContext.Create())
            {
                RequestPoco request = null;
                adapter.LoadRequest(model, ref request);
                context.Create<DaoRequest>().SaveOrUpdateRequest(request, true);
                model.Id = request.Id;
            }

            model.Criteria = null;
            using (var context = DaoContext.Create())
            {
                var request = context.Create<DaoRequest>().Get(model.Id);
                adapter.LoadRequest(model, ref request);
                context.Create<DaoRequest>().SaveOrUpdateRequest(request, true);
            }

            using (var context = DaoContext.Create(true))
            {
                Assert.Null(context.Create<DaoRequest>().Get(model.Id).Criteria);
            }
        }

        [Fact]
        public void GridPageReturnsTheSliceAndTheTotal()
        {
            var culture = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var context = DaoContext.Create())
            {
                foreach (var key in new[] { "e", "b", "d", "a", "c" })
                {
                    context.Transaction.Session.Save(new LocalizationPoco { Culture = culture, ItemKey = key, ItemValue = key });
                }
            }

            using (var context = DaoContext.Create(true))
            {
                LocalizationPoco alias = null;
                var query = QueryUtils.CreateQuery(() => alias).Add(NHibernate.Criterion.Restrictions.Eq("Culture", culture));
                var page = query.List(() => alias, context.Transaction.Session, out int total,
                    new GridParameters { Offset = 1, Size = 2, SortProperty = "ItemKey", SortOrder = "asc" });

                Assert.Equal(5, total);
                Assert.Equal(new[] { "b", "c" }, page.Select(x => x.ItemKey));
            }
        }

        [Fact]
        public void NotContainsFilterLeavesTheOtherRulesAsTheyAre()
        {
            var culture = "n" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var context = DaoContext.Create())
            {
                foreach (var key in new[] { "a", "ab", "c" })
                {
                    context.Transaction.Session.Save(new LocalizationPoco { Culture = culture, ItemKey = key, ItemValue = key });
                }
            }

            using (var context = DaoContext.Create(true))
            {
                var filter = new JsonFilter { groupOp = "AND" };
                filter.rules.Add(new JsonFilter.JsonValueFilter { field = "Culture", op = "eq", data = culture });
                filter.rules.Add(new JsonFilter.JsonValueFilter { field = "ItemKey", op = "nc", data = "b" });
                var keys = context.Transaction.Session.QueryOver<LocalizationPoco>().QueryFromRequest(filter).List().Select(x => x.ItemKey);

                Assert.Equal(new[] { "a", "c" }, keys.OrderBy(x => x));
            }
        }

        [Fact]
        public void ASoleRuleWithTextOnANumericFieldRefusesTheQuery()
        {
            using (var context = DaoContext.Create(true))
            {
                var filter = new JsonFilter { groupOp = "AND" };
                filter.rules.Add(new JsonFilter.JsonValueFilter { field = "Id", op = "eq", data = "abc" });

                Assert.Throws<ArgumentException>(() => context.Transaction.Session.QueryOver<LocalizationPoco>().QueryFromRequest(filter).List());
            }
        }

        [Fact]
        public void AQueryJoinedOnADottedPathIsNotKeptOnceUnused()
        {
            WeakReference query = null;
            // Built on a thread of its own, so no stack slot of this one still points at it.
            var thread = new System.Threading.Thread(() => query = new WeakReference(NHibernate.Criterion.QueryOver.Of<AgentPoco>().JoinAlias("Group.Name")));
            thread.Start();
            thread.Join();

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.False(query.IsAlive);
        }

        [Fact]
        public void AvailableValuesOfAnAutomaticGroupRefuseARuleWithTextOnANumericField()
        {
            using (var context = DaoContext.Create(true))
            {
                var filter = new JsonFilter { groupOp = "AND" };
                filter.rules.Add(new JsonFilter.JsonValueFilter { field = "Agent.Id", op = "eq", data = "abc" });
                var group = new GroupAuto { Property = "Agent.MachineName", RootEntity = "Agent" };

                Assert.Throws<ArgumentException>(() => context.Create<DaoGroupAuto>().GetAvailablesValues(group, filter));
            }
        }

        [Fact]
        public void EnrolledAgentsOfAManualGroupAreListed()
        {
            int groupId, agentId;
            using (var context = DaoContext.Create())
            {
                var group = new GroupManual { Name = "Desk" };
                context.Create<DaoGroupManual>().Save(group);
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-3", Group = group, EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
                context.Create<DaoAgent>().Save(agent);
                context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "pc-4", EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full });
                groupId = group.Id;
                agentId = agent.Id;
            }

            using (var context = DaoContext.Create(true))
            {
                var admin = new UserPoco { Profile = new UserProfilePoco { Name = ManagerCommon.PROFILE_ADMIN } };
                var group = context.Create<DaoGroupManual>().Get(groupId);

                Assert.Equal(new[] { agentId }, context.Create<DaoAgent>().GetAllEnrolled(admin, null, group));
            }
        }

        [Fact]
        public void AUserWithoutRootRightsIsRefusedGroupOne()
        {
            using (var context = DaoContext.Create())
            {
                context.Create<DaoGroupManual>().Save(new GroupManual { Name = "Any" });
            }

            using (var context = DaoContext.Create(true))
            {
                var user = new UserPoco { Profile = new UserProfilePoco { Name = ManagerCommon.PROFILE_BASIC }, GroupsGranted = new List<GroupManual>() };

                Assert.Throws<UnauthorizedGroupException>(() => context.Create<DaoGroupManual>().Do(user, 1, (groups, unassigned) => 0));
            }
        }

        [Fact]
        public void AUserGrantedNoGroupSeesNoCustomFieldRow()
        {
            using (var context = DaoContext.Create())
            {
                var group = new GroupManual { Name = "Shop" };
                context.Create<DaoGroupManual>().Save(group);
                context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "pc-5", Group = group, EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full });
            }

            using (var context = DaoContext.Create(true))
            {
                var user = new UserPoco { Profile = new UserProfilePoco { Name = ManagerCommon.PROFILE_BASIC }, GroupsGranted = new List<GroupManual>() };

                Assert.Empty(context.Create<DaoAgentCustomField>().GetAllForGrid(user, null, out int count, false));
            }
        }

        [Fact]
        public void AFieldGrantedToAllDevicesIsLoadedWithAnEnrolledDeviceOfAGroup()
        {
            int agentId;
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var root = daoGroup.GetRootGroup();
                if (root == null)
                {
                    root = new GroupManual { Name = GroupManual.ROOT_GROUP, Level = 0 };
                    daoGroup.Save(root);
                }
                var group = new GroupManual { Name = "Till", Parent = root, Level = 1 };
                daoGroup.Save(group);
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-6", EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
                agent.UpdateGroupAfterMove(group);
                context.Create<DaoAgent>().Save(agent);
                context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "pc-7", EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full });
                context.Create<DaoCustomField>().Save(new CustomFieldPoco { CustomFieldName = "Owner", GroupsGranted = new List<GroupManual> { root } });
                context.Create<DaoCustomField>().Save(new CustomFieldPoco { CustomFieldName = "Site", GroupsGranted = new List<GroupManual> { root } });
                context.Create<DaoCustomField>().Save(new CustomFieldPoco { CustomFieldName = "Till number", GroupsGranted = new List<GroupManual> { group } });
                agentId = agent.Id;
            }

            using (var context = DaoContext.Create(true))
            {
                var admin = new UserPoco { Profile = new UserProfilePoco { Name = ManagerCommon.PROFILE_ADMIN } };
                var device = context.Create<DaoCustomField>().GetAllForGrid(admin, null, out int count, null, null, false).Single(x => x.Id == agentId);

                Assert.Equal(new[] { "Owner", "Site" }, device.CustomFields.Select(x => x.CustomFieldName).OrderBy(x => x));
            }
        }

        [Fact]
        public void AnOfflineDeviceWithoutIncidentIsReportedOffline()
        {
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-8", EnrollementState = EnrollementState.Enrolled, Licence = LicenseType.Full };
                context.Create<DaoAgent>().Save(agent);
                context.Transaction.Session.Save(new LastPulsePoco(agent) { LastPulse = DateTime.UtcNow.AddDays(-1) });
            }

            using (var context = DaoContext.Create(true))
            {
                var row = (object[])context.Create<DaoAgent>().GetOnlineOfflineDevices(null, Guid.Empty, false).Single(x => (string)((object[])x)[2] == "pc-8");

                Assert.Equal(OnOffStatus.Offline, row[5]);
            }
        }

        [Fact]
        public void PreUpdateListenerReportsAnOnlineChange()
        {
            int agentId;
            using (var context = DaoContext.Create())
            {
                // The listener skips agent 1 (the manager), so the pulse belongs to a second agent.
                var daoAgent = context.Create<DaoAgent>();
                daoAgent.Save(new AgentPoco(Guid.NewGuid()) { MachineName = "manager" });
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-2" };
                daoAgent.Save(agent);
                context.Transaction.Session.Save(new LastPulsePoco(agent) { LastPulse = DateTime.UtcNow });
                agentId = agent.Id;
            }
            _database.MonitoringEngine.Calls.Clear();

            using (var context = DaoContext.Create())
            {
                context.Transaction.Session.Get<LastPulsePoco>(agentId).IsOnline = true;
            }

            var call = Assert.Single(_database.MonitoringEngine.Calls);
            Assert.Equal("IsOnlineChanged", call[0]);
            Assert.Equal(true, call[2]);
        }

        [Fact]
        public void MalformedStoredJsonFailsTheLoadAndIsKept()
        {
            int agentId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-9" };
                context.Create<DaoAgent>().Save(agent);
                context.Transaction.Session.Save(new LastPulsePoco(agent) { LastPulse = DateTime.UtcNow });
                agentId = agent.Id;
            }
            _database.Scalar($"UPDATE wp_lastpulse SET CurrentUser = '{{' WHERE agent_Id = {agentId}");

            Assert.ThrowsAny<NHibernate.HibernateException>(() =>
            {
                using (var context = DaoContext.Create())
                {
                    context.Transaction.Session.Get<LastPulsePoco>(agentId).MqttConnected = true;
                }
            });
            Assert.Equal(1, _database.Scalar($"SELECT COUNT(*) FROM wp_lastpulse WHERE CurrentUser = '{{' AND agent_Id = {agentId}"));
        }

        [Fact]
        public void PurgeOfAnotherRuleTypeKeepsHealthAlerts()
        {
            // The procedure alone: the script run before it drops foreign keys by names this schema lacks.
            _database.Scalar((string)typeof(DaoPurgeProcessor).Assembly.GetType("Miletia.Dao.Purge.StoredProcedureDeleteMonitoring").GetField("PurgeMonitoringMySQL").GetValue(null));
            _database.Scalar("INSERT INTO wp_monitoring_rule (Guid, TypeAlert, AlertLevel) VALUES (UUID(), 4, 0); INSERT INTO wp_monitoring_rule_alert (MonitoringRule_Id, DateAlert) VALUES (LAST_INSERT_ID(), '2000-01-01')");
            _database.Scalar("CALL DeleteMonitoring('2001-01-01', -1, -1, -1, -1, 0, -1, -1, 1)");

            Assert.Equal(1, _database.Scalar("SELECT COUNT(*) FROM wp_monitoring_rule_alert WHERE DateAlert = '2000-01-01'"));
        }

        [Fact]
        public void ANewAssignmentOfAnAssignedPairUpdatesItsRow()
        {
            int agentId, taskId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-10" };
                context.Create<DaoAgent>().Save(agent);
                var task = new TaskPoco { Name = "Deploy" };
                context.Create<DaoTask>().Save(task);
                context.CreateTaskAssigned().SaveOrUpdate(new TaskAssignedPoco(agent, task));
                agentId = agent.Id;
                taskId = task.Id;
            }

            using (var context = DaoContext.Create())
            {
                var session = context.Transaction.Session;
                context.CreateTaskAssigned().SaveOrUpdate(new TaskAssignedPoco(session.Get<AgentPoco>(agentId), session.Get<TaskPoco>(taskId)) { Running = true });
            }

            Assert.Equal(1, _database.Scalar($"SELECT COUNT(*) FROM wp_task_assigned WHERE Running = 1 AND Agent_Id = {agentId} AND Task_Id = {taskId}"));
        }

        [Fact]
        public void AUserAndARoleLinkedOnBothSidesGetOneLinkRow()
        {
            using (var context = DaoContext.Create())
            {
                var role = new RolePoco { Name = "both", Users = new List<UserPoco>() };
                var user = new UserPoco { Login = "both" };
                user.Roles.Add(role);
                role.Users.Add(user);
                context.Transaction.Session.Save(role);
            }

            Assert.Equal(1, _database.Scalar("SELECT COUNT(*) FROM wp_secu_usersinroles l JOIN wp_secu_users u ON u.Id = l.secu_user_id WHERE u.Login = 'both'"));
        }

        [Fact]
        public void BeginOnADatabaseThatCannotBeReachedThrows()
        {
            var configuration = new NHibernate.Cfg.Configuration().Configure(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml"));
            configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionString, TestDatabase.ConnectionString(_database.DatabaseName).Replace("Password=", "Password=wrong"));
            configuration.SetProperty(NHibernate.Cfg.Environment.Hbm2ddlKeyWords, "none");
            var transaction = new DaoTransaction();
            transaction.SetWrapperDaoHelper(new FixedDaoHelper(configuration.BuildSessionFactory()));

            Assert.ThrowsAny<NHibernate.HibernateException>(() => transaction.Begin());
        }

        private sealed class FixedDaoHelper : IWrapperDaoHelper, IDaoHelper
        {
            private readonly NHibernate.ISessionFactory _sessionFactory;

            public FixedDaoHelper(NHibernate.ISessionFactory sessionFactory) => _sessionFactory = sessionFactory;

            public IDaoHelper GetDaoHelper() => this;

            public NHibernate.ISessionFactory GetSessionFactory() => _sessionFactory;
        }

        [Fact]
        public void AReaderOfExecuteSqlStaysReadableAfterAnotherThreadsCall()
        {
            using (var reader = DaoHelper.CurrentHelper.ExecuteSql("SELECT 1 UNION ALL SELECT 2"))
            {
                System.Threading.Tasks.Task.Run(() => DaoHelper.CurrentHelper.ExecuteSql("SELECT 3").Dispose()).Wait();

                Assert.Equal(1L, Convert.ToInt64(reader[0]));
                Assert.True(reader.Read());
                Assert.Equal(2L, Convert.ToInt64(reader[0]));
            }
        }
    }
}
