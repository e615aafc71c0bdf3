using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Filter;
using Miletia.Dao.Repository.Templates;
using Miletia.Manager.Common.Dao.Filter;

namespace Miletia.Async
{
    /// <summary>
    /// Delayed subscription with no entity id, so Equals and Key come from the base class.
    /// </summary>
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
