/*
 * Reads and writes firewall rules through the web API. Reads return all rules or one agent's
 * rules, looked up through that agent's firewall record. The POST action stores a rules string on
 * the calling agent, creating the firewall record on first use, then commits, closes the session
 * and asks the async engine to refresh its firewall rules.
 */
namespace Miletia.Web.Api.Controllers
{
    using System;
    using System.Net;

    using Newtonsoft.Json;

    using Miletia.Common.Models.DeviceSecurity;
    using Miletia.Dao.Repository.Common;
    using Miletia.Manager.Common.Domain.Inventory.System;
    using Miletia.Web.Api.Interfaces;
    using Miletia.Web.Api.Miscellaneous;

    using HttpContext = System.Web.HttpContext;

    public class FirewallController : WebApiController
    {
        public FirewallController(HttpContext context)
            : base(context)
        {
        }

        [WebApiRoute(RouteUrl = "api/firewall", Verbs = Http.GET)]
        public IApiResult GetFirewallRules()
        {
            var rules = this._daoContext.Create<DaoFirewall>().Get();
            
            return ApiResult.Use(rules, HttpStatusCode.OK);
        }

        [WebApiRoute(RouteUrl = "api/firewall/{agentId}", Verbs = Http.GET)]
        public IApiResult GetFirewallRulesByAgent(Guid agentId)
        {
            var agent = this._daoContext.Create<DaoAgent>().Get(agentId);

            var dao = this._daoContext.Create<DaoFirewall>();

            // A missing agent and an agent without a firewall record both return 404.
            if (agent != null && agent.Firewall != null)
            {
                var rules = dao.Get(agent.Firewall.Id);
                return ApiResult.Use(rules, HttpStatusCode.OK);
            }

            return ApiResult.NotFound;
        }

        [WebApiRoute(RouteUrl = "api/firewall", Verbs = Http.POST)]
        public void AddOrUpdateFirewallRules(string rules)
        {
            // On the first call for an agent, a firewall record is created so the rules can be
            // stored on it.
            if (this._agent.Firewall == null)
            {
                this._agent.Firewall = new FirewallPoco();
            }

            this._agent.Firewall.Rules = rules;

            this._daoContext.ReadOnly = false;
            this._daoAgent.SaveOrUpdate(this._agent);
            // The commit happens here and the session is closed before the engine refresh, so the
            // refresh runs after the new rules are committed.
            this._daoContext.Transaction.Commit();
            this._daoContext.Transaction.CloseSession();

             this._asyncEngine.RefreshFirewallRules();
        }
    }
}
