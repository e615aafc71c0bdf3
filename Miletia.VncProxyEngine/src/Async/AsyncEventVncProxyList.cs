/*
 * Defines the instant event for the RequestVncProxyList type, which VncProxyManager registers in
 * its constructor and raises to push session lists. GetCallback ties the event to a request hub
 * through a session-scoped callback that adds nothing to its base class.
 */
using Miletia.Async;
using Miletia.Async.Events;
using Miletia.Async.Hubs;
using Miletia.Async.Tasks;

namespace Miletia.VncProxyEngine.Async
{
    public class AsyncEventVncProxyList : AsyncEventInstant
    {
        public AsyncEventVncProxyList()
            : base(AsyncEventType.RequestVncProxyList)
        {
        }

        public override AsyncEventInstantCallback GetCallback(AsyncRequestHub hub)
        {
            return new VncProxyListCallback(this, hub);
        }

        private class VncProxyListCallback : AsyncEventInstantSessionCallback
        {
            public VncProxyListCallback(AsyncEventVncProxyList asyncEvent, AsyncRequestHub hub)
                : base(asyncEvent, hub)
            {
            }
        }
    }
}
