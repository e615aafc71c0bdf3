using System;
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Models.Enums;
using Miletia.Dao.Repository.Devices;
using ConformityEntityType = Miletia.Async.EventArgs.ConformityEventArgs.EntityType;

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
