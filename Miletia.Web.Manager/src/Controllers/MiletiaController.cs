/*
 * Serves the manager's shell: three partial views, plus JavaScript and JSON endpoints used by the
 * client. The localization script follows the browser's Accept-Language cultures, with English as
 * the fallback. The analytics script is switched by an app setting. The filtered-agent list is
 * served without authentication for the connection page.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using System.Collections.Generic;
using Newtonsoft.Json;
using Miletia.Web.Manager.Engine;

namespace Miletia.Web.Manager.Controllers
{
    public class MiletiaController : Controller
    {
        [HttpGet]
        public ActionResult Home()
        {
            return PartialView();
        }

        [HttpGet]
        public ActionResult License()
        {
            return PartialView();
        }

        [HttpGet]
        public ActionResult Personnalize()
        {
            return PartialView();
        }

        [HttpGet]
        [Miletia.Controllers.Web.Common.AllowAnonymous]
        public JavaScriptResult Localization()
        {
            Logger.GetLogger((Controller)this).Debug(Miletia.Common.Utils.Localization.Instance["MiletiaController_load"]);
            IList<string> cultures = null;
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            {
                // Utils.GetCultures turns the browser's language list into culture names; a null
                // or empty result falls back below.
                cultures = Utils.GetCultures(Request.UserLanguages);
            }
            // Both a missing Accept-Language header and an unusable one end with the single
            // culture "en".
            if (cultures == null || cultures.Count == 0)
            {
                cultures = new List<string> { "en" };
                Logger.GetLogger((Controller)this).Debug(Miletia.Common.Utils.Localization.Instance["MiletiaController_default_culture"] + " {0}", "en");
            }
            else
            {
                Logger.GetLogger((Controller)this).Debug(Miletia.Common.Utils.Localization.Instance["MiletiaController_browser_culture"]);
            }
            // The client receives a script built from the cultures chosen above, not JSON.
            var script = Miletia.Common.Utils.Localization.Instance.GetLocalizationScript(cultures);
            return JavaScript(script);
        }

        [HttpGet]
        public JavaScriptResult Analytics()
        {
            string script = string.Empty;
            var ga = ConfigurationManager.AppSettings["MiletiaAnalytics"];
            // The setting counts as on only when it is "true" in any letter case or exactly "1"; a
            // missing setting or any other value turns tracking off.
            if (ga != null && (ga.ToLower() == "true" || ga == "1"))
            {
                // The doubled braces survive String.Format as single braces in the script, while
                // {0} becomes the account id taken from the localized "Gaq" entry.
                script = "var _gaq = _gaq || [];" +
                    "_gaq.push(['_setAccount', '{0}']);" +
                    "_gaq.push(['_trackPageview', 'Devices']);" +
                    "(function() {{" +
                    "var ga = document.createElement('script'); ga.type = 'text/javascript'; ga.async = true;" +
                    "ga.src = ('https:' == document.location.protocol ? 'https://ssl' : 'http://www') + '.google-analytics.com/ga.js';" +
                    "var s = document.getElementsByTagName('script')[0]; s.parentNode.insertBefore(ga, s);" +
                    "}})();";
                script = String.Format(script, Miletia.Common.Utils.Localization.Instance["Gaq"]);
            }
            else
            {
                // Declaring _gaq as null gives client code a defined variable it can test when
                // tracking is off.
                script = "var _gaq = null;";
            }

            return JavaScript(script);
        }

        /// <summary>
        /// Don't need authentication for this action as we are in the connection page
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Miletia.Controllers.Web.Common.AllowAnonymous]
        public ContentResult GetFilteredAgentsAllowed()
        {
            // The engine's list is serialized with Json.NET and sent as raw application/json
            // content.
            string result = JsonConvert.SerializeObject(AgentModeratorEngine.Instance.GetFilteredAgentsAllowed());

            return Content(result, "application/json");
        }
    }
}
