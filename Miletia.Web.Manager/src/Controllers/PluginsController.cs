/*
 * Serves two plugin partial views and JSON endpoints that feed plugin grids in the page, rows plus
 * paging fields in a JsonGrid. Each endpoint builds its DAOs from a new DaoFactory bound to the
 * controller's shared Transaction and marks that transaction read-only. GetPlugins pages the
 * manager's own plugins. The two agent endpoints load the agent named by AgentIdentifier and turn
 * each plugin it reports into an HTML-encoded JsonPluginJqGrid row through
 * ConvertPluginPocoIntoPluginJson. The included variant also compares each version against the
 * manager's enabled plugins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common;
using System.Globalization;
using Microsoft.Security.Application;
using Encoder = Microsoft.Security.Application.Encoder;
using Miletia.Dao.Repository;
using Miletia.Manager.PluginsEngine;


namespace Miletia.Web.Manager.Controllers
{
    public class PluginsController : WebController
    {
        /// <summary>
        /// The cast to string picks the base constructor overload that takes a string.
        /// </summary>
        public PluginsController() : base((string)null)
        {
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public ActionResult PanelPlugins()
        {
            return PartialView();
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public ActionResult Plugins()
        {
            return PartialView();
        }

        #region Json Functions

        /// <summary>
        /// Lists names of enabled plugins only to superadmins.
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        public JsonResult GetPluginsWithDao()
        {
            IList<string> listPlugins = new List<string>();

            DaoFactory factory = new DaoFactory();

            DaoPlugin daoPlugin = factory.CreateDaoPlugin(Transaction);

            Transaction.DefaultReadOnly = true;

            foreach (PluginPoco pluginPoco in daoPlugin.GetAllEnabled())
            {
                // A plugin is listed only if the plugins manager returns an IPluginDao extension
                // for its identifier, so enabled plugins without one are left out.
                var pluginDao = PluginsManager.Instance.GetPluginExtension<IPluginDao>(pluginPoco.PluginIdentifier);

                if (pluginDao != null)
                {
                    listPlugins.Add(pluginPoco.PluginName);
                }
            }

            return Json(listPlugins, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public JsonResult GetPlugins(int page, int rows, string sidx, string sord)
        {
            DaoPlugin daoAgent = new DaoFactory().CreateDaoPlugin(Transaction);
            // Pages are 1-based: page 3 with 20 rows starts at result 40 and asks for 20 results.
            RequestLimit limit = new RequestLimit
            {
                NumberResults = rows,
                StartResult = (rows * (page - 1)),
            };

            Transaction.DefaultReadOnly = true;
            int numResults, totalPages;
            IList<PluginPoco> plugins = daoAgent.GetAll(limit, out numResults, sidx, sord, null);

            // Rounds up so a partial last page counts: 45 results at 20 rows gives 2.25, reported
            // as 3 pages.
            totalPages = (int)Math.Ceiling(numResults / (float)rows);
            // With no results the grid is told it is on page 0 rather than the requested page.
            if (totalPages == 0)
            {
                page = 0;
            }

            JsonGrid jqGrid = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = numResults.ToString(CultureInfo.InvariantCulture),
                total = totalPages,
                rows = plugins
            };

            return this.Json(jqGrid, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "singleView_right")]
        public JsonResult GetPluginsFromAgentIncluded(int page, int rows, string sidx, string sord)
        {
            DaoFactory factory = new DaoFactory();
            DaoPluginAgent daoPlugin = factory.CreateDaoPluginAgent(Transaction);
            DaoPlugin daoPluginAgent = factory.CreateDaoPlugin(Transaction);
            DaoAgent daoAgent = factory.CreateDaoAgent(Transaction);
            AgentPoco agentPoco = daoAgent.Get(AgentIdentifier);

            List<PluginPoco> pluginsManager = new List<PluginPoco>(daoPluginAgent.GetAllEnabled());
            List<PluginAgentPoco> pluginsAgent = new List<PluginAgentPoco>(agentPoco.Plugins);
            Transaction.DefaultReadOnly = true;

            // The reply carries page 0 and no total or record count, and every agent plugin is
            // returned in one set.
            page = 0;
            // Only the exact string "asc" sorts, using PluginAgentPoco's own ordering; any other
            // value reverses the agent's list as loaded, without sorting it.
            if (sord == "asc")
            {
                pluginsAgent.Sort();
            }
            else
            {
                pluginsAgent.Reverse();
            }

            IList<JsonPluginJqGrid> listPlugin = new List<JsonPluginJqGrid>();

            foreach (PluginAgentPoco pluginAgent in pluginsAgent)
            {
                PluginState state = PluginState.NotInstalled;
                // Agent and manager plugins are matched by PluginName; with no match the state
                // stays NotInstalled.
                PluginPoco pluginManager = pluginsManager.Find(x => x.PluginName == pluginAgent.PluginName);
                // Version strings must parse as System.Version or the constructor throws and the
                // request fails.
                Version agentVersion = new Version(pluginAgent.Version);

                if (pluginManager != null)
                {
                    Version managerVersion = new Version(pluginManager.Version);
                    if (agentVersion.Major == managerVersion.Major && agentVersion.Minor == managerVersion.Minor
                        && Math.Max(agentVersion.Build, 0) == Math.Max(managerVersion.Build, 0))
                    {
                        state = PluginState.UpToDate;
                    }
                    else
                    {
                        state = PluginState.OutDated;
                    }
                }

                JsonPluginJqGrid poco = ConvertPluginPocoIntoPluginJson(pluginAgent, state);

                listPlugin.Add(poco);

            }



            JsonGrid jqGrid = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                rows = listPlugin
            };

            return this.Json(jqGrid, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "singleView_right")]
        public JsonResult GetPluginsFromAgentExcluded(int page, int rows, string sidx, string sord)
        {
            DaoFactory factory = new DaoFactory();
            DaoPlugin daoPluginAgent = factory.CreateDaoPlugin(Transaction);
            DaoAgent daoAgent = factory.CreateDaoAgent(Transaction);
            AgentPoco agentPoco = daoAgent.Get(AgentIdentifier);
            RequestLimit limit = new RequestLimit
            {
                NumberResults = rows,
                StartResult = (rows * (page - 1))
            };
            List<PluginPoco> pluginsManager = new List<PluginPoco>(daoPluginAgent.GetAllWithSort(sidx, sord));
            Transaction.DefaultReadOnly = true;

            // As in the included variant, page is reported as 0 with no total or record count.
            page = 0;

            IList<JsonPluginJqGrid> listPlugin = new List<JsonPluginJqGrid>();

            // Rows come from the agent's plugin list in its stored order, each with the default
            // NotInstalled state.
            foreach (PluginAgentPoco pluginAgent in new List<PluginAgentPoco>(agentPoco.Plugins))
            {
                JsonPluginJqGrid poco = ConvertPluginPocoIntoPluginJson(pluginAgent);
                listPlugin.Add(poco);
            }

            JsonGrid jqGrid = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                rows = listPlugin
            };
            return this.Json(jqGrid, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Every text field is HTML-encoded so the grid can place the values in markup as literal
        /// text. Id and the state are copied unchanged, and Installed is never set, so it stays
        /// false.
        /// </summary>
        private JsonPluginJqGrid ConvertPluginPocoIntoPluginJson(PluginAgentPoco agentPlugin, PluginState pluginState = PluginState.NotInstalled)
        {
            return new JsonPluginJqGrid
            {
                Copyright = Encoder.HtmlEncode(agentPlugin.Copyright),
                Description = Encoder.HtmlEncode(agentPlugin.Description),
                Version = Encoder.HtmlEncode(agentPlugin.Version),
                Id = agentPlugin.Id,
                PluginState = pluginState,
                Publisher = Encoder.HtmlEncode(agentPlugin.Publisher),
                Title = Encoder.HtmlEncode(agentPlugin.Title),
            };
        }

        #endregion
    }

    /// <summary>
    /// Row shape for the plugin grids. The JSON serializer uses the property names as keys, so
    /// renaming one changes what the grid receives.
    /// </summary>
    public class JsonPluginJqGrid
    {
        public int Id { get; set; }
        public String Title { get; set; }
        public bool Installed { get; set; }
        public String Publisher { get; set; }
        public String Copyright { get; set; }
        public String Version { get; set; }
        public String Description { get; set; }
        public PluginState PluginState { get; set; }
    }
}
