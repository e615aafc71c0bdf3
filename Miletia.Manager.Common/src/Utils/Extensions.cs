/*
 * Two extension helpers. One is a reflection test of whether a type implements an interface,
 * including open generic definitions. The other looks up the session cookie named in the
 * sessionState configuration section.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using Miletia.Common.Logging;

namespace Miletia.Manager.Common.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Retourner value si type implémente Type interfaceType
        /// </summary>
        public static bool Implements(this Type type, Type interfaceType)
        {
            bool result;
            // A generic type whose own definition equals interfaceType counts as a match, for
            // example List<int> against List<>, even when interfaceType is not an interface.
            if (type.IsGenericType && interfaceType.IsGenericType && type.GetGenericTypeDefinition() == interfaceType)
            {
                result = true;
            }
            else if (interfaceType.IsGenericTypeDefinition)
            {
                // For an open definition such as IEnumerable<>, the definitions of the type's
                // generic interfaces are compared, so List<int> matches.
                result = type.GetInterfaces().Where(t => t.IsGenericType).Select(t => t.GetGenericTypeDefinition()).ToArray().Contains(interfaceType);
            }
            else
            {
                // A closed or non-generic interfaceType needs an exact match; an interface type is
                // not listed in its own GetInterfaces result.
                result = type.GetInterfaces().Contains(interfaceType);
            }

            return result;
        }

        public static HttpCookie GetSessionCookie(this HttpContextBase httpContext)
        {
            HttpCookie result = null;
            // Returns null when the section is absent or the request has no such cookie; any
            // exception is logged and also yields null.
            try
            {
                SessionStateSection sessionState = WebConfigurationManager.GetSection("system.web/sessionState") as SessionStateSection;
                if (sessionState != null)
                {
                    result = httpContext.Request.Cookies[sessionState.CookieName];
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error("Unable to retrieve the session cookie", ex);
            }

            return result;
        }
    }
}
