/*
 * Non-generic delayed subscription fixed to AsyncEventType.Licenses, with no added state.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal class LicensesSubscription : DelayedSubscription
    {
        public LicensesSubscription()
            : base(AsyncEventType.Licenses)
        {            
        }
    }
}
