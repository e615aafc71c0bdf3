using System.Web.Mvc;
using Miletia.Controllers.Web.Common;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// The home page the menus open in the shell.
    /// </summary>
    public class HomeController : WebController
    {
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Index()
        {
            return PartialView();
        }
    }
}
