using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Newtonsoft.Json;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Controllers.Web.GeneralConfiguration.Controllers;
using Miletia.Web.Manager.Controllers;
using Miletia.Web.Manager.Models.Account;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The devices list of a signed-in user, as the devices page asks for it.
    /// </summary>
    [Collection("WebManager")]
    public class DevicesControllerTests
    {
        private readonly WebManagerFixture _manager;

        public DevicesControllerTests(WebManagerFixture manager)
        {
            _manager = manager;
            // The web server of the configuration, read as the web manager reads it at start
            // (outside a host, System.Web's configuration stops finding the section later on).
            Miletia.Web.Server.Administration.ServerAdministration.GetServerAdministration();
            _manager.SetConfig("2fa_required", "false");
        }

        [Fact]
        public void DevicesListReturnsTheStoredAgentsOfTheGroupPageByPage()
        {
            AccountControllerTests.StoreUser("ctrl1-dave", "Dave-pass-1");
            int groupId;
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var group = new GroupManual { Name = "ctrl1-devices", Parent = daoGroup.GetRootGroup(), Level = 1 };
                daoGroup.Save(group);
                groupId = group.Id;
                foreach (var name in new[] { "pc-list-1", "pc-list-2", "pc-list-3" })
                {
                    var agent = new AgentPoco(Guid.NewGuid()) { MachineName = name, EnrollementState = EnrollementState.Enrolled };
                    agent.UpdateGroupAfterMove(group);
                    context.Create<DaoAgent>().Save(agent);
                }
            }
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)AccountControllerTests.Login(_manager, "ctrl1-dave", "Dave-pass-1", sessionId)).Data).Success);
            var user = new GenericPrincipal(new GenericIdentity("ctrl1-dave", "Forms"), new[] { "multiView_right" });

            // The page first loads the user's devices list (the default one), then its rows.
            Assert.IsType<JsonResult>(MvcCall.Invoke<DevicesController>(_manager.Application, "GetDevicesList", "POST", user, sessionId, "queryId", "0"));
            Func<int, JsonGridWithUserData> page = number => (JsonGridWithUserData)Assert.IsType<JsonResult>(MvcCall.Invoke<DevicesController>(_manager.Application, "GetDevicesList", "GET", user, sessionId,
                "rows", "2", "page", number.ToString(), "sidx", "MachineName", "sord", "asc", "groupId", groupId.ToString())).Data;

            var first = page(1);
            var second = page(2);

            Assert.Equal("3", first.records);
            Assert.Equal(2, first.total);
            Assert.Equal(2, ((IEnumerable)first.rows).Cast<object>().Count());
            Assert.Contains("pc-list-2", JsonConvert.SerializeObject(first.rows));
            Assert.Equal("2", second.page);
            Assert.Single(((IEnumerable)second.rows).Cast<object>());
            Assert.Contains("pc-list-3", JsonConvert.SerializeObject(second.rows));
        }

        [Fact]
        public void DevicesListShowsACustomFieldATemplateAndARuleOfItsColumnPagesAsColumnsAndFilters()
        {
            AccountControllerTests.StoreUser("ctrl2-erin", "Erin-pass-1");
            int groupId, fieldId, templateId, ruleId;
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var group = new GroupManual { Name = "ctrl2-devices", Parent = daoGroup.GetRootGroup(), Level = 1 };
                daoGroup.Save(group);
                groupId = group.Id;
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-columns-1", EnrollementState = EnrollementState.Enrolled };
                agent.UpdateGroupAfterMove(group);
                context.Create<DaoAgent>().Save(agent);
                var field = new CustomFieldPoco { CustomFieldName = "ctrl2-asset-tag", CustomFieldType = CustomFieldType.CUSTOM_TEXT, CreateDate = DateTime.Now };
                context.Create<DaoCustomField>().Save(field);
                fieldId = field.Id;
                context.Create<DaoAgentCustomField>().Save(new CustomFieldAgentPoco { CustomField = field, Agent = agent, Value = "TAG-0042" });
                var template = new ConformityTemplatePoco { Name = "ctrl2-baseline" };
                context.Create<DaoConformity>().Save(template);
                templateId = template.Id;
                context.DaoFactory.CreateDaoConformityTemplateResult(context.Transaction).Save(new ConformityTemplateResultPoco { TemplateId = template.Id, AgentId = agent.Id, Compliant = true });
                var rule = new MonitoringRulePoco { Guid = Guid.NewGuid(), Name = "ctrl2-rule", Enabled = true };
                context.Create<DaoMonitoringRule>().Save(rule);
                ruleId = rule.Id;
                context.Create<DaoMonitoringRuleAssigned>().Save(new MonitoringRuleAssignedPoco(agent, rule));
            }
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)AccountControllerTests.Login(_manager, "ctrl2-erin", "Erin-pass-1", sessionId)).Data).Success);
            var user = new GenericPrincipal(new GenericIdentity("ctrl2-erin", "Forms"), new[] { "multiView_right" });
            Func<string, string[], string> call = (action, values) => JsonConvert.SerializeObject(Assert.IsType<JsonResult>(MvcCall.Invoke<DevicesController>(_manager.Application, action, action == "GetDevicesList" && values.Length == 2 ? "POST" : "GET", user, sessionId, values)).Data);
            // The column as the devices list's column page posts it for the field (the template, the rule).
            Func<string, string, string> posted = (page, name) => Regex.Match(((RazorViews.View)((ViewResultBase)MvcCall.Invoke<DevicesController>(_manager.Application, page, "GET", user, sessionId)).View).Html,
                "<td>" + name + "</td>.*?name=\"property\" value=\"([^\"]*)\"", RegexOptions.Singleline).Groups[1].Value;
            string fieldColumn = posted("CustomFieldsColumns", "ctrl2-asset-tag"), templateColumn = posted("ConformityColumns", "ctrl2-baseline"), ruleColumn = posted("MonitoringRulesColumns", "ctrl2-rule");

            call("GetDevicesList", new[] { "queryId", "0" });
            var columns = call("GetAvailableColumns", new string[0]);
            var filters = call("GetAvailableFilters", new string[0]);
            foreach (var column in new[] { fieldColumn, templateColumn, ruleColumn })
            {
                Assert.Contains("\"" + column + "\"", columns);
                Assert.Contains("\"" + column + "\"", filters);
                MvcCall.Invoke<DevicesController>(_manager.Application, "AddColumnToDevicesList", "POST", user, sessionId, "property", column);
            }
            MvcCall.Invoke<DevicesController>(_manager.Application, "AddValueFilterToDevicesList", "POST", user, sessionId, "property", fieldColumn, "value", "TAG-0042");
            var rows = call("GetDevicesList", new[] { "rows", "10", "page", "1", "sidx", "MachineName", "sord", "asc", "groupId", groupId.ToString() });

            Assert.Contains("pc-columns-1", rows);
            Assert.Contains("\"CustomFieldCustomField" + fieldId + "\":\"TAG-0042\"", rows);
            Assert.Contains("\"ConformityTemplateConformityTemplate" + templateId + "\":true", rows);
            Assert.Contains("\"MonitoringRuleDetailsMonitoringRuleDetails" + ruleId + "\":\"1\"", rows);
            // Removed, the column leaves the list.
            MvcCall.Invoke<DevicesController>(_manager.Application, "DeleteColumnToDevicesList", "POST", user, sessionId, "property", templateColumn);
            Assert.DoesNotContain("ConformityTemplate" + templateId, call("GetDevicesList", new[] { "rows", "10", "page", "1", "sidx", "MachineName", "sord", "asc", "groupId", groupId.ToString() }));
        }

        [Fact]
        public void DeviceNotFoundPageOpensOnAPlainGet()
        {
            TasksControllerTests.SignIn(_manager, "ctrl7-june", out var sessionId);
            var user = new GenericPrincipal(new GenericIdentity("ctrl7-june", "Forms"), new[] { "singleView_right" });

            var view = Assert.IsType<ViewResult>(MvcCall.Invoke<SingleController>(_manager.Application, "NotFound", "GET", user, sessionId));

            Assert.NotNull(view.ViewData["Message"]);
        }

        [Fact]
        public void EnrolmentStateFilterOffersEachStateUnderItsStoredName()
        {
            AccountControllerTests.StoreUser("ctrl5-hana", "Hana-pass-1");
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)AccountControllerTests.Login(_manager, "ctrl5-hana", "Hana-pass-1", sessionId)).Data).Success);
            var user = new GenericPrincipal(new GenericIdentity("ctrl5-hana", "Forms"), new[] { "multiView_right" });

            var values = (IEnumerable<string>)Assert.IsType<JsonResult>(MvcCall.Invoke<DevicesController>(_manager.Application, "HasPredefinedValues", "POST", user, sessionId, "property", "QueryAgent_EnrollementState")).Data;

            Assert.Equal(new[] { "Dismissed", "Enrolled", "Failure", "NotConfigured", "Unenrollable", "Unenrolled", "Unknown", "WaitEnrollement", "WaitUnenrollement" },
                values.Where(x => !char.IsDigit(x[0])));
        }

        [Fact]
        public void APolicyOnDevicesEnteringAGroupRefreshesADeviceMovedThere()
        {
            AccountControllerTests.StoreUser("ctrl4-gina", "Gina-pass-1");
            // Neither device is enrolled: the other tests take the trial's seats.
            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-moved-1" };
            AgentPoco manager;
            int groupId;
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                var group = new GroupManual { Name = "ctrl4-shop", Parent = daoGroup.GetRootGroup(), Level = 1 };
                daoGroup.Save(group);
                groupId = group.Id;
                var daoAgent = context.Create<DaoAgent>();
                daoAgent.Save(agent);
                // The server's own device, which the dispatcher registers at its start: policies
                // publish their commands to it.
                var managerGuid = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
                manager = daoAgent.Get(managerGuid) ?? new AgentPoco(managerGuid) { MachineName = "manager" };
                daoAgent.SaveOrUpdate(manager);
                var trigger = AutomaticPoliciesTools.GetTrigAgentInGroup();
                ((AgentInGroupTrigger)trigger.Settings).GroupWatchedId = groupId;
                context.Create<DaoRecipe>().Save(new RecipePoco
                {
                    Name = "ctrl4-refresh", Enable = true, CreateDate = DateTime.Now, TriggerSetting = trigger,
                    ActionsSetting = new List<TrigActSettingsPoco> { new TrigActSettingsPoco { Settings = new RefreshInventoryAction(), Type = TypeSetting.Action, TypeTrigActSetting = (int)ActionType.RefreshInventory } },
                    ConditionSetting = new List<TrigActSettingsPoco>(), GroupsGranted = new List<GroupManual>()
                });
            }
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)AccountControllerTests.Login(_manager, "ctrl4-gina", "Gina-pass-1", sessionId)).Data).Success);
            var user = new GenericPrincipal(new GenericIdentity("ctrl4-gina", "Forms"), new[] { "deviceGroups_right" });

            MvcCall.Invoke<DevicesController>(_manager.Application, "UpdateGroup", "POST", user, sessionId, "agentIdentifiers", agent.AgentIdentifier.ToString(), "groupId", groupId.ToString());

            // The refresh is queued on the server's device, which plays it on the moved device.
            using (var context = DaoContext.Create(true))
            {
                var played = new DaoTaskAssigned(context.Transaction).GetAllWithCommand<PlayCommandOnAgentCommand>(manager)
                    .SelectMany(x => x.Commands).Select(x => (PlayCommandOnAgentCommand)x.BinaryCommand)
                    .Where(x => x.Model.To.Contains(agent.AgentIdentifier));
                Assert.IsType<Miletia.Common.Commands.Common.GenerateInventoryCommand>(Assert.Single(Assert.Single(played).Model.Commands).BinaryCommand);
            }
        }

        [Fact]
        public void AManagerOfOneGroupCannotSwitchAPolicyOfAnother()
        {
            AccountControllerTests.StoreUser("ctrl6-ivan", "Ivan-pass-1");
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)AccountControllerTests.Login(_manager, "ctrl6-ivan", "Ivan-pass-1", sessionId)).Data).Success);
            var recipe = new RecipePoco { Name = "ctrl6-policy", Enable = true, CreateDate = DateTime.Now, TriggerSetting = AutomaticPoliciesTools.GetTrigAgentInGroup(),
                ActionsSetting = new List<TrigActSettingsPoco>(), ConditionSetting = new List<TrigActSettingsPoco>() };
            using (var context = DaoContext.Create())
            {
                var daoGroup = context.Create<DaoGroupManual>();
                GroupManual own = new GroupManual { Name = "ctrl6-own", Parent = daoGroup.GetRootGroup(), Level = 1 }, other = new GroupManual { Name = "ctrl6-other", Parent = daoGroup.GetRootGroup(), Level = 1 };
                daoGroup.Save(own);
                daoGroup.Save(other);
                recipe.GroupsGranted = new List<GroupManual> { other };
                context.Create<DaoRecipe>().Save(recipe);
                // A profile of its own and one group: the user is no super administrator.
                var profile = new UserProfilePoco { Name = "ctrl6-manager" };
                context.Create<DaoUserProfile>().Save(profile);
                var daoUser = context.Create<DaoUser>();
                var user = daoUser.GetByName("ctrl6-ivan");
                user.Profile = profile;
                user.GroupsGranted = new List<GroupManual> { own };
                daoUser.Update(user);
            }
            var manager = new GenericPrincipal(new GenericIdentity("ctrl6-ivan", "Forms"), new[] { "AP_right_manage" });

            var refusal = Assert.IsType<JsonResult>(MvcCall.Invoke<AutomaticPoliciesController>(_manager.Application, "EditState", "POST", manager, sessionId, "id", recipe.Id.ToString()));

            Assert.Equal("Scenario_Form_OutOfScope_Validator", ((Miletia.Controllers.Web.Common.ExceptionResult)refusal.Data).LocalizationKey);
        }

        [Fact]
        public void APolicySavedWithoutTriggerIsRefused()
        {
            TasksControllerTests.SignIn(_manager, "ctrl8-policy", out var sessionId);
            var manager = new GenericPrincipal(new GenericIdentity("ctrl8-policy", "Forms"), new[] { "AP_right_manage" });

            var refusal = Assert.IsType<JsonResult>(MvcCall.Invoke<AutomaticPoliciesController>(_manager.Application, "SaveCurrentScenario", "POST", manager, sessionId,
                "data", "{\"Name\":\"ctrl8-empty\",\"DataJson\":[]}"));

            Assert.Equal("Scenario_Form_Trigger_Validator", Assert.IsType<Miletia.Controllers.Web.Common.ExceptionResult>(refusal.Data).LocalizationKey);
        }

        /// <summary>
        /// A device with a remote view open by another user and one open by the signed-in user.
        /// </summary>
        private Miletia.VncSecureEngine.VncSecureEngine RemoteViews(string login, out string other, out string own, out string sessionId)
        {
            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = login + "-pc" };
            using (var context = DaoContext.Create())
            {
                agent.Group = context.Create<DaoGroupManual>().GetRootGroup();
                context.Create<DaoAgent>().Save(agent);
                context.Create<DaoLastPulse>().Save(new LastPulsePoco(agent) { IsOnline = false, LastPulse = DateTime.UtcNow });
            }
            TasksControllerTests.SignIn(_manager, login, out sessionId);
            var engine = Miletia.VncSecureEngine.VncSecureEngine.Instance;
            other = Guid.NewGuid().ToString("N").Substring(0, 8);
            own = Guid.NewGuid().ToString("N").Substring(0, 8);
            engine.CreateConnection(login + "-other", other, "localhost", agent);
            engine.CreateConnection(login, own, "localhost", agent);
            engine.EnableConnection(other);
            engine.EnableConnection(own);
            return engine;
        }

        [Fact]
        public void RemoteViewStopClosesTheUsersOwnConnectionOnly()
        {
            var engine = RemoteViews("ctrl7-vnc", out var other, out var own, out var sessionId);
            var user = new GenericPrincipal(new GenericIdentity("ctrl7-vnc", "Forms"), new[] { "securevnc_right_withoutnotif" });
            void Stop(string repeaterId) => MvcCall.Invoke(_manager.Application, new GeneralConfigurationController(), "GeneralConfiguration", "StopVncConnection", "POST", user, sessionId, "repeaterId", repeaterId);

            Stop(other);
            Stop(own);

            Assert.NotNull(engine.GetConnection(other));
            Assert.Null(engine.GetConnection(own));
            // The page posts its anti-forgery token with the stop.
            Assert.True(typeof(GeneralConfigurationController).GetMethod("StopVncConnection").IsDefined(typeof(ValidateAntiForgeryTokenAttribute), true));
        }

        [Fact]
        public void RemoteViewLockTakesTheUsersOwnConnectionOnly()
        {
            var engine = RemoteViews("ctrl7-lock", out var other, out var own, out var sessionId);
            var user = new GenericPrincipal(new GenericIdentity("ctrl7-lock", "Forms"), new[] { "securevnc_right_withoutnotif" });
            void Lock(string repeaterId) => MvcCall.Invoke(_manager.Application, new GeneralConfigurationController(), "GeneralConfiguration", "LockVncConnection", "POST", user, sessionId, "repeaterId", repeaterId);

            Lock(other);
            Lock(own);

            Assert.False(engine.GetConnection(other).SessionInUse);
            Assert.Equal("ctrl7-lock", engine.GetConnection(own).SessionUsedBy.User.Login);
            Assert.True(typeof(GeneralConfigurationController).GetMethod("LockVncConnection").IsDefined(typeof(ValidateAntiForgeryTokenAttribute), true));
        }
    }
}
