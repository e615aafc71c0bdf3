using System;
using System.Collections;
using System.Linq;
using System.Security.Principal;
using System.Web.Mvc;
using Newtonsoft.Json;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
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
        public void DevicesListShowsACustomFieldAndAConformityTemplateAsColumnsAndFilters()
        {
            AccountControllerTests.StoreUser("ctrl2-erin", "Erin-pass-1");
            int groupId, fieldId, templateId;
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
            }
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)AccountControllerTests.Login(_manager, "ctrl2-erin", "Erin-pass-1", sessionId)).Data).Success);
            var user = new GenericPrincipal(new GenericIdentity("ctrl2-erin", "Forms"), new[] { "multiView_right" });
            Func<string, string[], string> call = (action, values) => JsonConvert.SerializeObject(Assert.IsType<JsonResult>(MvcCall.Invoke<DevicesController>(_manager.Application, action, action == "GetDevicesList" && values.Length == 2 ? "POST" : "GET", user, sessionId, values)).Data);
            string fieldColumn = "CustomField.CustomField" + fieldId, templateColumn = "ConformityTemplate.ConformityTemplate" + templateId;

            call("GetDevicesList", new[] { "queryId", "0" });
            var columns = call("GetAvailableColumns", new string[0]);
            var filters = call("GetAvailableFilters", new string[0]);
            foreach (var column in new[] { fieldColumn, templateColumn })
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
        }
    }
}
