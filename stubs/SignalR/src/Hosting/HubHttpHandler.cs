// Replacement for the pre-1.0 SignalR API (not served here): the long-polling HTTP end point of
// the hubs and its route (RouteTable.Routes.MapHubs()). Requests, with ?hub=<name>&connectionId=<id>:
//   {url}/connect    -> {"ConnectionId": id}
//   {url}/send       -> body {"Method": name, "Args": [...]} -> {"Result": value}
//   {url}/poll       -> waits up to 30 s -> [{"Method": name, "Args": [...]}, ...]
//   {url}/disconnect
using System;
using System.IO;
using System.Web;
using System.Web.Routing;
using Newtonsoft.Json.Linq;
using SignalR.Hubs;

namespace SignalR.Hosting
{
    public class HubHttpHandler : IHttpHandler
    {
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(30);

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            var dispatcher = HubDispatcher.Default;
            var request = context.Request;
            var hub = request.QueryString["hub"];
            var connectionId = request.QueryString["connectionId"];
            object result = null;

            switch (Path.GetFileName(request.Path.TrimEnd('/')).ToLowerInvariant())
            {
                case "connect":
                    result = new { ConnectionId = dispatcher.Connect(hub, request.Cookies, context.User) };
                    break;
                case "send":
                    dispatcher.Reconnect(hub, connectionId, request.Cookies, context.User);
                    var body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    result = new { Result = dispatcher.Invoke(connectionId, (string)body["Method"], body["Args"] as JArray) };
                    break;
                case "poll":
                    dispatcher.Reconnect(hub, connectionId, request.Cookies, context.User);
                    result = dispatcher.Poll(connectionId, PollTimeout);
                    break;
                case "disconnect":
                    dispatcher.Disconnect(connectionId);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }

            context.Response.ContentType = "application/json";
            context.Response.Cache.SetNoStore();
            context.Response.Write(dispatcher.Stringify(result));
        }
    }

    public static class RouteExtensions
    {
        private class HubRouteHandler : IRouteHandler
        {
            public IHttpHandler GetHttpHandler(RequestContext requestContext) => new HubHttpHandler();
        }

        /// <summary>
        /// Keeps the hubs' route out of the URLs the application generates for its own actions.
        /// </summary>
        private class IncomingOnlyConstraint : IRouteConstraint
        {
            public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection) => routeDirection == RouteDirection.IncomingRequest;
        }

        /// <summary>
        /// Maps the hubs' end point under <paramref name="url"/>.
        /// </summary>
        public static void MapHubs(this RouteCollection routes, string url = "signalr")
        {
            routes.Add(new Route(url + "/{action}", null, new RouteValueDictionary { { "action", new IncomingOnlyConstraint() } }, new HubRouteHandler()));
        }
    }
}
