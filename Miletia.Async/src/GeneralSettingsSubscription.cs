/*
 * Non-generic delayed subscription registered under AsyncEventType.GeneralSettingsUpdated, with no
 * added state.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal class GeneralSettingsSubscription : DelayedSubscription
    {
        public GeneralSettingsSubscription()
            : base(AsyncEventType.GeneralSettingsUpdated)
        {
        }
    }
}
