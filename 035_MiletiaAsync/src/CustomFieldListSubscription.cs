using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Filter;
using Miletia.Dao.Repository.Settings.UserCustomFields;

namespace Miletia.Async
{
    /// <summary>
    /// Delayed subscription; note that it maps to the CustomFieldList event type.
    /// </summary>
    internal class CustomFieldListSubscription : DelayedSubscription
    {
        /// <summary>
        /// CustomFieldListSubscription ctor.
        /// </summary>
        public CustomFieldListSubscription()
            : base(AsyncEventType.CustomFieldList)
        {
        }
    }
}
