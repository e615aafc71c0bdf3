/*
 * Non-generic delayed subscription whose constructor binds it to AsyncEventType.CustomFieldList
 * and which adds no state of its own.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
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
