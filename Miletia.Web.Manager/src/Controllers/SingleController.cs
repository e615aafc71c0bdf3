/*
 * Serves the single-device pages. Index resolves an agent from the guid parameter or, failing
 * that, from the request. It redirects a user who is not authenticated or lacks the single view
 * role, and shows the NotFound view with a numeric Type and a localized message for each lookup
 * failure. Otherwise it fills ViewData with the agent identifier, version, operating system and a
 * JSON list of its plugins. NotFound builds a message naming the identifier that failed, and
 * Modules lists the views of a menu group for the device taken from the request.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.AccountEngine;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao;
using Miletia.Web.Manager.Configuration;
using Miletia.Web.Manager.Models;
using System.Web.Script.Serialization;
using Miletia.Dao.Repository.Common;
using Miletia.Common.Utils;

namespace Miletia.Web.Manager.Controllers
{
    public class SingleController : WebController
    {
        private static string ToThreePartString(Version v)
        {
            return string.Format("{0}.{1}.{2}", v.Major, v.Minor, Math.Max(v.Build, 0));
        }

        #region GETTERS

        [HttpGet]
        [Authorize(Roles = "singleView_right")]
        public ActionResult Index(string guid)
        {
            // An unauthenticated user goes to login with the escaped current URL as redirectUrl,
            // or an empty string when Request.Url is null.
            if (!User.Identity.IsAuthenticated)
            {
                string redirectPath = Request.Url != null ? Uri.EscapeUriString(string.Format("{0}", Request.Url)) : string.Empty;
                return RedirectToAction("Login", "Account", new { redirectUrl = redirectPath });
            }

            // A user lacking singleView_right is sent to the manager index instead.
            if (!AccountManager.IsInRole(User, "singleView_right"))
            {
                return RedirectToAction("Index", "Manager");
            }

            // When the parameter yields Guid.Empty, the device GUID is taken from the request
            // instead; only if both are empty does the page fail.
            Guid agentIdentifier = WebUtils.ConvertToGuid(guid);
            if (agentIdentifier == Guid.Empty)
            {
                agentIdentifier = WebUtils.GetDeviceGuid(Request, Transaction);
            }

            if (agentIdentifier == Guid.Empty)
            {
                // Type tells the NotFound view which failure occurred: 0 no usable GUID, 1 agent
                // unknown, 2 enrolment waiting, 3 not enrolled, and only case 3 also passes the
                // guid.
                ViewData["Type"] = 0;
                ViewData["Message"] = Localization.Instance["SingleController_guid_invalid"];
                return View("NotFound");
            }

            DaoAgent daoAgent = new DaoFactory().CreateDaoAgent(Transaction);

            AgentPoco agent = daoAgent.Get(agentIdentifier);
            if (agent == null)
            {
                // An agent not found under its current identifier may still match a previous one;
                // the user is then redirected to this page under the agent's current identifier.
                agent = daoAgent.GetFromPreviousID(agentIdentifier);
                if (agent != null)
                {
                    return RedirectToAction("Index", "Single", new { guid = agent.AgentIdentifier });
                }

                ViewData["Type"] = 1;
                ViewData["Message"] = Localization.Instance["SingleController_agent_notadded"];
                return View("NotFound");
            }

            if (agent.EnrollementState == EnrollementState.Wait)
            {
                ViewData["Type"] = 2;
                ViewData["Message"] = Localization.Instance["SingleController_agent_enroll_wait"];
                return View("NotFound");
            }

            if (agent.EnrollementState != EnrollementState.Enroll)
            {
                ViewData["guid"] = agent.AgentIdentifier.ToString();
                ViewData["Type"] = 3;
                ViewData["Message"] = Localization.Instance["SingleController_agent_notenroll"];
                return View("NotFound");
            }

            ViewData["AgentIdentifier"] = agentIdentifier;

            // A null DeviceAgentVersion shows as 0.0.0; a non-null string is parsed by Version,
            // which throws on an invalid one.
            Version version = agent.DeviceAgentVersion != null ? new Version(agent.DeviceAgentVersion) : new Version(0, 0, 0);


            ViewData["AgentVersion"] = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);

            ViewData["OperatingSystemType"] =  agent.OperatingSystemType;

            // Enabled plugins are loaded once and searched by PluginName for each plugin the agent
            // reports.
            List<PluginPoco> datas = new List<PluginPoco>(this.daoFactory.CreateDaoPlugin(Transaction).GetAllEnabled());
            IList<JsonPLuginList> plugins = new List<JsonPLuginList>();

            foreach (PluginAgentPoco plugin in agent.Plugins)
            {
                // The agent's plugin version is parsed before the lookup, so an invalid string
                // throws even for a plugin with no enabled match.
                Version agentPluginVersion = new Version(plugin.Version);
                PluginPoco pluginPoco = datas.Find(x => x.PluginName == plugin.PluginName);

                // Installed is true only when an enabled plugin has the same name and an equal
                // version. Example: enabled 1.4 and agent 1.4.0 match, while 1.4.1 does not.
                bool enable = false;
                // Versions are compared on three parts, a missing build counting as 0; new
                // Version throws on an invalid plugin version string.
                if (pluginPoco != null && ToThreePartString(new Version(pluginPoco.Version)) == ToThreePartString(agentPluginVersion))
                {
                    enable = true;
                }

                // Each entry shows the agent plugin's title and raw version string, not those of
                // the enabled plugin.
                JsonPLuginList json = new JsonPLuginList()
                {
                    Installed = enable,
                    Name = plugin.Title,
                    Version = plugin.Version
                };

                plugins.Add(json);
            }

            // The list is serialized to a JSON string for the view; an agent with no plugins gives
            // an empty JSON array.
            ViewData["PluginDatas"] = new JavaScriptSerializer().Serialize(plugins);

            return View();
        }

        /// <summary>
        /// Permet d'afficher la view Not Found
        /// </summary>
        /// <returns></returns>
        [NonAction]
        [HttpGet]
        [Authorize(Roles = "singleView_right")]
        public ActionResult NotFound()
        {
            // Because it is NonAction, routing reaches only the overload with key and value; this
            // one just renders the view.
            return View();
        }

        /// <summary>
        /// Permet d'afficher la view Not Found
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param> 
        /// <returns></returns>
        [HttpGet]
        [Authorize(Roles = "singleView_right")]
        public ActionResult NotFound(String key, String value)
        {
            String message = null;
            if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(value))
            {
                String name = String.Empty;
                // Keys g, m, i and h pick the localized label for agent identifier, MAC address,
                // IP address or hostname. Example: key m with value 00-11 formats
                // Device_Not_Found_More with the MacAddress label and 00-11. An unknown key, an
                // empty key or value, or an empty label falls back to the generic Device_Not_Found
                // text.
                switch (key)
                {
                    case "g":
                        name = Localization.Instance["AgentIdentifier"];
                        break;
                    case "m":
                        name = Localization.Instance["MacAddress"];
                        break;
                    case "i":
                        name = Localization.Instance["IpAddress"];
                        break;
                    case "h":
                        name = Localization.Instance["Hostname"];
                        break;
                    default:
                        break;
                }
                if (!String.IsNullOrEmpty(name))
                {
                    message = String.Format(Localization.Instance["Device_Not_Found_More"], name, value);
                }
            }

            if (String.IsNullOrEmpty(message))
            {
                message = Localization.Instance["Device_Not_Found"];
            }
            ViewData["Message"] = message;

            return View();
        }

        #endregion

        #region Partial

        /// <summary>
        /// Obtient la partial view qui regroupe les vues
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [Authorize(Roles = "singleView_right")]
        public ActionResult Modules(string menuGroup) 
        {
            // Without a menu group the partial view renders with neither Modules nor
            // SelectedModule in ViewData.
            if (!String.IsNullOrEmpty(menuGroup))
            {
                Guid agentIdentifier = WebUtils.GetDeviceGuid(Request, Transaction);
                AgentPoco agent = new DaoFactory().CreateDaoAgent(Transaction).Get(agentIdentifier);

                // Removes every Modules/ occurrence, then turns the remaining slashes into
                // underscores for the selected key. Example: Modules/Config/Network gives menu
                // Config/Network and SelectedModule Config_Network.
                string menu = menuGroup.Replace("Modules/", "");
                ViewData["SelectedModule"] = menu.Replace("/", "_");

                // MenuHelper gets the menu with its slashes kept, together with the agent found
                // from the request's device GUID.
                List<KeyValuePair<string, string>> list = MenuHelper.GetViews(menu, agent);
                ViewData["Modules"] = list;
            }
            return PartialView();
        }  
        #endregion
    }


    /// <summary>
    /// Shape of each serialized plugin entry, so the property names Name, Version and Installed
    /// become the JSON keys the view reads.
    /// </summary>
    public class JsonPLuginList {

        public string Name { get; set; }

        public string Version { get; set; }

        public bool Installed { get; set; }    
    }
}
