using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// One request to a controller action as MVC runs it: the route values, the action chosen by
    /// name and verb, the parameters bound from the request, the controller's own filters (the
    /// web controller's transaction, session and error handling, the [Authorize] roles) and the
    /// result executed into the response. MVC's anti-forgery and output-cache filters are left
    /// out: they need a page rendered before and a hosted output cache. The parameters come from
    /// the query string without ASP.NET's request validation, which needs a hosted application;
    /// the views come from RazorViews.
    /// </summary>
    public static class MvcCall
    {
        public const string SessionCookieName = "ASP.NET_SessionId";

        static MvcCall()
        {
            // Forms authentication maps its paths from the application root an ASP.NET host gives
            // its domain: set while it initializes (with it left set, the configuration would be
            // looked for as a web application's).
            System.AppDomain.CurrentDomain.SetData(".appVPath", "/");
            System.Web.Security.FormsAuthentication.Initialize();
            System.AppDomain.CurrentDomain.SetData(".appVPath", null);
            ValueProviderFactories.Factories.Clear();
            ValueProviderFactories.Factories.Add(new RouteDataValueProviderFactory());
            ValueProviderFactories.Factories.Add(new QueryValues());
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new RazorViews());
        }

        private sealed class QueryValues : ValueProviderFactory
        {
            public override IValueProvider GetValueProvider(ControllerContext controllerContext)
            {
                return new NameValueCollectionValueProvider(controllerContext.HttpContext.Request.QueryString, CultureInfo.InvariantCulture);
            }
        }

        public static ActionResult Invoke<TController>(HttpApplication application, string action, string verb, IPrincipal user, string sessionId, params string[] values)
            where TController : Controller, new()
        {
            return Invoke(application, new TController(), typeof(TController).Name.Replace("Controller", string.Empty), action, verb, user, sessionId, values);
        }

        public static ActionResult Invoke(HttpApplication application, Controller controller, string controllerName, string action, string verb, IPrincipal user, string sessionId, params string[] values)
        {
            var query = string.Join("&", Enumerable.Range(0, values.Length / 2).Select(i => values[2 * i] + "=" + HttpUtility.UrlEncode(values[2 * i + 1])));
            var request = new HttpRequest(string.Empty, "https://localhost/" + controllerName + "/" + action, query);
            if (sessionId != null)
            {
                request.Cookies.Add(new HttpCookie(SessionCookieName, sessionId));
            }
            var context = new HttpContext(request, new HttpResponse(new StringWriter()))
            {
                User = user ?? new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]),
                ApplicationInstance = application
            };

            var routeData = new RouteData();
            routeData.Values["controller"] = controllerName;
            routeData.Values["action"] = action;
            var invoker = new Invoker();
            controller.ActionInvoker = invoker;
            ((IController)controller).Execute(new RequestContext(new Context(context, verb), routeData));
            return invoker.Result;
        }

        private sealed class Context : HttpContextWrapper
        {
            private readonly HttpRequestBase _request;

            public Context(HttpContext context, string verb) : base(context)
            {
                _request = new Request(context.Request, verb);
            }

            public override HttpRequestBase Request => _request;
        }

        private sealed class Request : HttpRequestWrapper
        {
            private readonly string _verb;

            public Request(HttpRequest request, string verb) : base(request)
            {
                _verb = verb;
            }

            public override string HttpMethod => _verb;

            // Remote, as the views ask before writing their debug header (which needs a worker request).
            public override bool IsLocal => false;
        }

        private sealed class Invoker : ControllerActionInvoker
        {
            public ActionResult Result { get; private set; }

            protected override FilterInfo GetFilters(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
            {
                var filters = base.GetFilters(controllerContext, actionDescriptor);
                Remove(filters.AuthorizationFilters, x => x is ValidateAntiForgeryTokenAttribute);
                Remove(filters.ActionFilters, x => x is OutputCacheAttribute);
                Remove(filters.ResultFilters, x => x is OutputCacheAttribute);
                return filters;
            }

            private static void Remove<T>(IList<T> filters, System.Func<T, bool> match)
            {
                foreach (var filter in filters.Where(match).ToList())
                {
                    filters.Remove(filter);
                }
            }

            protected override void InvokeActionResult(ControllerContext controllerContext, ActionResult actionResult)
            {
                Result = actionResult;
                base.InvokeActionResult(controllerContext, actionResult);
            }
        }
    }
}
