/*
 * Instant subscription carrying VncProxyEventArgs under AsyncEventType.VncProxy, with no added
 * state.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
	internal class VncProxySubscription : InstantSubscription<VncProxyEventArgs>
    {
        public VncProxySubscription()
            : base(AsyncEventType.VncProxy)
        {
        }
    }
}
