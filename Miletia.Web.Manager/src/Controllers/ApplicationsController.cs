/*
 * Serves the applications panel as a partial view, only to users in the patch management role.
 */
using System.Runtime.InteropServices;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;

namespace Miletia.Web.Manager.Controllers
{
    [Guid("A2EF84CD-CDEB-46D1-9B80-5FF7A31D3D0F")]
    public class ApplicationsController : WebController
    {
        public ApplicationsController() : base((string)null)
        {
        }

        [HttpGet]
        [Authorize(Roles = "patch_management_right")]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public ActionResult PanelApplications()
        {
            return PartialView();
        }
    }
}
