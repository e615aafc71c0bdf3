// Replacement for the pre-1.0 SignalR API (not served here): the hub base class and the
// connection notifications, with the members Miletia.Async.Hubs.AsyncRequestHub uses.
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;

namespace SignalR.Hubs
{
    /// <summary>
    /// Base of a hub. A new instance serves each call; it keeps the caller's context and its client
    /// proxies, so callbacks stored by the hub can still reach the browsers later.
    /// </summary>
    public abstract class Hub
    {
        /// <summary>
        /// The caller's connection.
        /// </summary>
        public HubCallerContext Context { get; internal set; }

        /// <summary>
        /// Client proxies: <c>Clients.method(args)</c> calls every connection of this hub,
        /// <c>Clients[connectionId].method(args)</c> one connection.
        /// </summary>
        public dynamic Clients { get; internal set; }
    }

    /// <summary>
    /// The connection that made the call.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, HttpCookieCollection requestCookies, IPrincipal user)
        {
            ConnectionId = connectionId;
            RequestCookies = requestCookies;
            User = user;
        }

        public string ConnectionId { get; }

        public HttpCookieCollection RequestCookies { get; }

        public IPrincipal User { get; }
    }

    /// <summary>
    /// Called when a connection opens, or comes back with an id the server no longer knows.
    /// </summary>
    public interface IConnected
    {
        Task Connect();

        Task Reconnect(IEnumerable<string> groups);
    }

    /// <summary>
    /// Called when a connection closes.
    /// </summary>
    public interface IDisconnect
    {
        Task Disconnect();
    }
}
