using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using CommandResponse = Miletia.Common.Command.CommandResponse;
using Miletia.Common.Agent;
using Miletia.Common.Models;
using Miletia.Common.Serialization;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.WebManager;
using Miletia.Glpi.Models;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Tests;
using Miletia.Web.Manager.Controllers;
using Newtonsoft.Json;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// A monitoring rule made in the Library with its helpdesk ticket on opening, and an agent's
    /// alert on it sent to /Handler.ashx.
    /// </summary>
    [Collection("WebManager")]
    public class MonitoringAlertTests
    {
        private readonly WebManagerFixture _manager;

        public MonitoringAlertTests(WebManagerFixture manager)
        {
            _manager = manager;
            _manager.SetConfig("2fa_required", "false");
        }

        [Fact]
        public void AlertOnALibraryRuleOpensAnIncidentAndItsTicket()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var paths = new List<string>();
            using (var helpdesk = new HttpListener())
            {
                helpdesk.Prefixes.Add($"http://127.0.0.1:{port}/");
                helpdesk.Start();
                Task.Run(() =>
                {
                    while (helpdesk.IsListening)
                    {
                        HttpListenerContext request;
                        try { request = helpdesk.GetContext(); }
                        catch { return; }
                        lock (paths) paths.Add(request.Request.HttpMethod + " " + request.Request.Url.AbsolutePath);
                        // A new session, then a created ticket whose id is unreadable: the
                        // policy then stops, with no request left to this listener.
                        var answer = System.Text.Encoding.UTF8.GetBytes(request.Request.Url.AbsolutePath.Contains("initSession") ? "{\"session_token\":\"s-1\"}" : "{\"id\":\"none\"}");
                        request.Response.StatusCode = request.Request.HttpMethod == "POST" ? 201 : 200;
                        request.Response.ContentLength64 = answer.Length;
                        request.Response.OutputStream.Write(answer, 0, answer.Length);
                        request.Response.Close();
                    }
                });
                DaoManagerConfiguration.SetConfig("glpi_config", JsonConvert.SerializeObject(new GlpiModel
                {
                    Url = $"http://127.0.0.1:{port}",
                    UserToken = Miletia.Common.Utils.Utils.EncryptPassWord("user-tok"),
                    Enabled = true
                }));

                TasksControllerTests.SignIn(_manager, "ctrl3-rules", out var sessionId);
                var ruleGuid = Guid.NewGuid();
                MvcCall.Invoke(_manager.Application, new LibraryController(), "Library", "CreateRuleMonitoring", "POST",
                    new GenericPrincipal(new GenericIdentity("ctrl3-rules", "Forms"), new[] { "monitoring_right_manage" }), sessionId,
                    "Name", "ctrl3-disk", "Guid", ruleGuid.ToString(), "Enable", "true", "Severity", "2", "GlpiOnOpening", "true",
                    "ConditionTriggers[0].Property", "sys.disk.free", "ConditionTriggers[0].Operator", "<", "ConditionTriggers[0].Value", "10");

                // The agent has said hello and is enrolled (the trial's seats may be taken by the
                // other tests: its state is set as enrolment stores it).
                var sid = Guid.NewGuid();
                HandlerTests.Send("hello", sid, new AgentInfo { AgentIdentifier = sid, MachineName = "pc-alert", IpAddress = "10.1.9.4", MacAddress = "00:15:5D:09:09:04", DeviceAgentVersion = "2.30.0.0" });
                Guid triggerGuid;
                using (var context = DaoContext.Create())
                {
                    var agent = context.Create<DaoAgent>().GetAll().Single(x => x.MachineName == "pc-alert");
                    agent.EnrollementState = EnrollementState.Enrolled;
                    var rule = context.Create<DaoMonitoringRule>().Get(ruleGuid);
                    triggerGuid = rule.ConditionTriggers.Single().Guid;
                    context.Create<DaoMonitoringRuleAssigned>().Save(new MonitoringRuleAssignedPoco(agent, rule));
                }

                var alert = new CommandResponse
                {
                    WebGuid = Guid.NewGuid(),
                    ResponseValue = new ModelMonitoring { MonitorRuleGuid = ruleGuid, DateAlert = DateTime.Now, ConditionResults = new List<MonitoringAlertResult>
                    {
                        new MonitoringAlertResult { ConditionTriggerGuid = triggerGuid, ConditionProperty = "sys.disk.free", Result = new List<Miletia.Common.Monitoring.ResultValue> { new Miletia.Common.Monitoring.ResultValue(4, DateTime.Now) } }
                    } }
                };
                // The response itself is the packet, as the agent sends it.
                var answer = HandlerRequest.Send(new Handler(), "Handler.ashx", "sendresponsemonitoring", new Wrapper(alert) { AgentIdentifier = sid }, out _);

                Assert.Equal(true, answer);
                Assert.Equal(1, _manager.Scalar("SELECT COUNT(*) FROM wp_incident_management i JOIN wp_agent a ON a.Id = i.Agent_id WHERE a.MachineName = 'pc-alert'"));
                // The rule's GLPI policy runs on its own thread once the incident is stored.
                Assert.True(TestDatabase.WaitFor(() => { lock (paths) return paths.Contains("POST /apirest.php/Ticket/"); }));
            }
        }

        [Fact]
        public void OnOffRuleSavedFromItsFormAsksForThePageToken()
        {
            // The form posts the page's anti-forgery token, as the rule's removal does.
            var save = typeof(MonitoringController).GetMethods().Single(x => x.Name == "CreateEditOnOffRule" && x.IsDefined(typeof(System.Web.Mvc.HttpPostAttribute), true));

            Assert.True(save.IsDefined(typeof(System.Web.Mvc.ValidateAntiForgeryTokenAttribute), true));
        }
    }
}
