/*
 * Route constraint that matches only while an incoming request is routed, so the route is skipped
 * when URLs are generated from route values.
 */
using System.Web;
using System.Web.Routing;

namespace Miletia.FileTransfer.Extensions.Constraint
{
    public class IncomingOnlyRouteConstraint : IRouteConstraint
    {
        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            return routeDirection == RouteDirection.IncomingRequest;
        }
    }
}
