/*
 * Non-generic delayed subscription whose constructor binds it to AsyncEventType.Groups and which
 * adds no state of its own.
 */
using Newtonsoft.Json.Linq;
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal class GroupsSubscription : DelayedSubscription
    {
        /// <summary>
        /// GroupsSubscription ctor.
        /// </summary>
        public GroupsSubscription()
            : base(AsyncEventType.Groups)
        {
        }
    }
}
