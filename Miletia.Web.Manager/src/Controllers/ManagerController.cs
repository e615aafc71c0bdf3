using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.Web.Manager.Configuration;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// The shell page of the web manager, its error page and the licence registration page.
    /// </summary>
    public class ManagerController : WebController
    {
        /// <summary>
        /// The shell page: the menu of the modules and the version; the pages load into it.
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Index()
        {
            SetViewInformation();
            ViewData["Menu"] = MenuHelper.CreateMenu();

            return View();
        }

        /// <summary>
        /// The error page.
        /// </summary>
        /// <param name="errorcode">the HTTP status of the error</param>
        [AllowAnonymous]
        [AllowNotRegistered]
        public ActionResult Error(string errorcode = null)
        {
            SetViewInformation();
            ViewData["ErrorCode"] = errorcode;

            return View();
        }

        /// <summary>
        /// The page the "Registration" route shows while the licence locks the manager: the
        /// licence and its use.
        /// </summary>
        [HttpGet]
        [AllowNotRegistered]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Registration()
        {
            SetViewInformation();

            return View(_licenseManager.GetRegistrationInfo(Transaction, LoggedUser, ExcludeAndroidAgents));
        }

        private void SetViewInformation()
        {
            ViewBagModel viewInfo = GetViewInformation();
            ViewData["Manager_Version"] = viewInfo.ManagerVersion;
            ViewData["Copyright"] = viewInfo.Copyright;
            ViewBag.ManagerVersion = viewInfo.ManagerVersion;
        }
    }
}
