using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Miletia.AccountEngine;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Tests;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Engines.PatchManagement;
using Miletia.Web.Api.Handler;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using Newtonsoft.Json;
using Xunit;

namespace Miletia.Web.Api.Tests
{
	[Collection("Database")]
	public class WebApiHandlerTests
	{
		/// <summary>
		/// A request as the web server hands it to ASP.NET: verb, path, Authorization header and body.
		/// </summary>
		private class ApiRequest : SimpleWorkerRequest
		{
			private readonly string _verb;
			private readonly string _authorization;
			private readonly byte[] _body;

			public ApiRequest(string verb, string path, string authorization, string body, TextWriter output)
				: base("/", AppDomain.CurrentDomain.BaseDirectory, path, "", output)
			{
				_verb = verb;
				_authorization = authorization;
				_body = Encoding.UTF8.GetBytes(body ?? "");
			}

			public override string GetHttpVerbName() => _verb;

			public override byte[] GetPreloadedEntityBody() => _body;

			public override bool IsEntireEntityBodyIsPreloaded() => true;

			public override string GetKnownRequestHeader(int index) =>
				index == HeaderAuthorization ? _authorization
				: index == HeaderContentLength ? _body.Length.ToString()
				: base.GetKnownRequestHeader(index);
		}

		private static readonly Guid AgentIdentifier = Guid.NewGuid();
		private static readonly object Lock = new object();
		private static bool _initialized;

		public WebApiHandlerTests(DatabaseFixture database)
		{
			lock (Lock)
			{
				if (_initialized)
				{
					return;
				}

				// The start-up account set-up (root group, roles, admin "admin"/"admin"), one top-level
				// group and an agent holding the API key its hello gave it.
				using (var context = DaoContext.Create())
				{
					var daoGroup = context.Create<DaoGroupManual>();
					new AccountManager(context.Create<DaoUser>(), context.Create<DaoRole>(), context.Create<DaoUserProfile>(), context.Create<DaoMonitoringRule>(), context.Create<DaoRecipe>(), daoGroup)
						.CheckAndInitialize(context.Transaction);
					daoGroup.Save(new GroupManual { Name = "Lab" });
					context.Create<DaoAgent>().Save(new AgentPoco(AgentIdentifier) { MachineName = "pc-1", OSFamily = OSFamily.Windows, ApiKey = new DeviceApiKeyPoco { AgentIdentifier = AgentIdentifier, HashKey = "agent-key" } });
				}
				// As the web manager's start does.
				PatchManagementEngine.Initialize();
				_initialized = true;
			}
		}

		private static string Send(string verb, string path, string credentials, out HttpResponse response, string body = null)
		{
			var output = new StringWriter();
			var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
			var context = new HttpContext(new ApiRequest(verb, path, authorization, body, output));
			new WebApiHandler().ProcessRequest(context);
			context.Response.Flush();
			response = context.Response;
			return output.ToString();
		}

		[Fact]
		public void GroupsAnswerTheStoredGroupTreeToAUserAndRefuseBadCredentials()
		{
			var body = Send("GET", "api/groups", "admin:admin", out var response);

			Assert.Equal(200, response.StatusCode);
			Assert.True(body.Contains("Lab (0)"), body);

			Send("GET", "api/groups", "admin:wrong", out response);

			Assert.Equal(401, response.StatusCode);
		}

		[Fact]
		public void DeviceRoutesAnswerAnAgentByItsApiKeyAndRefuseAUser()
		{
			var body = Send("GET", "api/patch-management/settings", AgentIdentifier + ":agent-key", out var response);

			Assert.Equal(200, response.StatusCode);
			Assert.Contains("\"SkipCheckUpdates\":false", body);

			Send("GET", "api/patch-management/settings", AgentIdentifier + ":other-key", out response);

			Assert.Equal(401, response.StatusCode);

			Send("GET", "api/patch-management/settings", "admin:admin", out response);

			Assert.Equal(403, response.StatusCode);
		}

		[Fact]
		public void AnAgentPutsItsWindowsUpdateInfoAsItsApiClientSerializesIt()
		{
			var info = new WindowsUpdateInfo { LastSearchDate = DateTime.UtcNow, LastSearchSucceeded = true };
			var json = JsonConvert.SerializeObject(info, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });

			var body = Send("PUT", "api/patch-management/windows-update/info", AgentIdentifier + ":agent-key", out var response, json);

			Assert.True(204 == response.StatusCode, body);
			using (var context = DaoContext.Create(true))
			{
				var agent = context.Create<DaoAgent>().Get(AgentIdentifier);
				Assert.Equal(UpdatesCheckStatus.Success, context.Create<DaoPatchManagement>().GetAgentInformation(agent).LastUpdatesCheckStatus);
			}
		}

		[Fact]
		public void TheFirewallRulesAnAgentPostsAreReadBackPerRule()
		{
			// As the agent's firewall observer sends them: its rule list as JSON.
			var rules = new List<FirewallRuleModel>
			{
				new FirewallRuleModel { Name = "Web server", IsEnable = true, Action = FirewallRuleAction.Allow, Direction = FirewallRuleDirection.In, Protocol = FirewallRuleProtocol.Tcp, LocalPortType = FirewallRulePortType.Specific, LocalPorts = { "80", "443" }, RemoteAddresses = { "10.0.0.1", "10.0.0.2" } },
				new FirewallRuleModel { Name = "Block app", Action = FirewallRuleAction.Block, Direction = FirewallRuleDirection.Out, Protocol = FirewallRuleProtocol.Any, Type = FirewallRuleType.ClassicApp, ClassicApp = @"C:\Program Files\App\app.exe" }
			};
			var body = Send("POST", "api/firewall", AgentIdentifier + ":agent-key", out var response, JsonConvert.SerializeObject(rules));
			Assert.True(response.StatusCode < 300, body);

			body = Send("GET", "api/firewall/" + AgentIdentifier, "admin:admin", out response);

			Assert.True(200 == response.StatusCode, body);
			var read = JsonConvert.DeserializeObject<List<FirewallRuleModel>>(body);
			Assert.Equal(new[] { "Block app", "Web server" }, read.Select(x => x.Name));
			Assert.Equal(new[] { "443", "80" }, read[1].LocalPorts.OrderBy(x => x));
			Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, read[1].RemoteAddresses.OrderBy(x => x));
			Assert.True(read[1].IsEnable);
			Assert.Equal(FirewallRuleProtocol.Tcp, read[1].Protocol);
			Assert.Equal(rules[1].ClassicApp, read[0].ClassicApp);
			Assert.Equal(FirewallRuleType.ClassicApp, read[0].Type);
		}

		[Fact]
		public void TheApiRootAnswersTheAgentsHeadProbeWithNoContent()
		{
			Send("HEAD", "api/", AgentIdentifier + ":agent-key", out var response);

			Assert.Equal(204, response.StatusCode);
		}

		[Fact]
		public void APathNoRouteMatchesIsNotFound()
		{
			// The [Constraint] of api/groups/{groupId} takes digits only.
			Send("GET", "api/groups/lab", "admin:admin", out var response);

			Assert.Equal(404, response.StatusCode);
		}

		[Fact]
		public void AVerbTheRouteDoesNotTakeIsNotAllowed()
		{
			Send("DELETE", "api/groups", "admin:admin", out var response);

			Assert.Equal(405, response.StatusCode);
		}
	}
}
