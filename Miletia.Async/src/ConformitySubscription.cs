using System;
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    /// <summary>
    /// Conformity subscription class.
    /// </summary>
	internal class ConformitySubscription : DelayedSubscription<ConformityEventArgs>
    {
        /// <summary>
        /// ConformitySubscription ctor.
        /// </summary>
        public ConformitySubscription()
            : base(AsyncEventType.Conformity)
        {
        }
    }
}
