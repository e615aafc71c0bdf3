/*
 * Non-generic delayed subscription whose constructor binds it to AsyncEventType.TemplatesList,
 * with no added state.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    internal class TemplatesListSubscription : DelayedSubscription
    {
        /// <summary>
        /// TemplatesListSubscription ctor.
        /// </summary>
        public TemplatesListSubscription()
            : base(AsyncEventType.TemplatesList)
        {
        }
    }
}
