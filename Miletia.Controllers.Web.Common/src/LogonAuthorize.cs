/*
 * Returns early for actions or controllers marked AllowAnonymousAttribute. An unauthenticated AJAX
 * request reaching an action or controller that carries an MVC AuthorizeAttribute is logged out
 * and gets a 401, and the response is ended there. Every other request goes through the base
 * AuthorizeAttribute checks.
 */
using System.Web.Mvc;

namespace Miletia.Controllers.Web.Common
{
    public sealed class LogonAuthorize : System.Web.Mvc.AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            var actionDescriptor = filterContext.ActionDescriptor;
            var controllerDescriptor = actionDescriptor.ControllerDescriptor;

            var allowAnonymous = actionDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true) ||
                                 controllerDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true);

            if (allowAnonymous) return;

            if (filterContext.HttpContext.Request.IsAjaxRequest() && !filterContext.HttpContext.User.Identity.IsAuthenticated)
            {
                // IsDefined also matches derived attribute types, so LogonAuthorize itself or
                // Miletia.Web.Manager.AuthorizeAttribute on the action or controller selects this
                // path.
                if (actionDescriptor.IsDefined(typeof(System.Web.Mvc.AuthorizeAttribute), true) || controllerDescriptor.IsDefined(typeof(System.Web.Mvc.AuthorizeAttribute), true))
                {
                    WebUtils.ForceLogout(filterContext.HttpContext);

                    filterContext.HttpContext.SkipAuthorization = true;
                    filterContext.HttpContext.Response.Clear();
                    filterContext.HttpContext.Response.StatusCode = 401;

                    filterContext.Result = new HttpUnauthorizedResult("Unauthorized");
                    filterContext.Result.ExecuteResult(filterContext.Controller.ControllerContext);
                    // Response.End aborts the request after the 401 is written, so neither the
                    // action nor the base checks run.
                    filterContext.HttpContext.Response.End();
                    return;
                }
            }
            base.OnAuthorization(filterContext);
        }
    }
}
