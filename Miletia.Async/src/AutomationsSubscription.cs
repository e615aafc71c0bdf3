using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    /// <summary>
    /// Automations subscription class.
    /// </summary>
	internal class AutomationsSubscription : DelayedSubscription<AutomationsEventArgs>
    {
        /// <summary>
        /// AutomationsSubscription ctor.
        /// </summary>
        public AutomationsSubscription()
            : base(AsyncEventType.Automations)
        {
        }
    }
}
