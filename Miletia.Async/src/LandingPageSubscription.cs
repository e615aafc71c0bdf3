/*
 * Instant subscription carrying LandingPageEventArgs under AsyncEventType.LandingPage, with no
 * added state.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal class LandingPageSubscription : InstantSubscription<LandingPageEventArgs>
    {
        public LandingPageSubscription() : base(AsyncEventType.LandingPage)
        {
        }
    }
}
