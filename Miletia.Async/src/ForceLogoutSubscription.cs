/*
 * Instant subscription carrying ForceLogoutEventArgs, bound by its constructor to
 * AsyncEventType.ForceLogout, with no added state.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    /// <summary>
    /// Force Logout - subscription class
    /// </summary>
	internal class ForceLogoutSubscription : InstantSubscription<ForceLogoutEventArgs>
    {
        public ForceLogoutSubscription()
            : base(AsyncEventType.ForceLogout)
        {
        }
    }
}
