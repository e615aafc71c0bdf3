using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Filter;
using Miletia.Dao.Repository.Automations;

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
