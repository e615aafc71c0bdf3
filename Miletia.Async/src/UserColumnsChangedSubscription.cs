/*
 * Non-generic delayed subscription for user column changes. Its Equals override matches only
 * another UserColumnsChangedSubscription with the same event type and session id.
 */
using Miletia.Async.EventArgs;

namespace Miletia.Async
{
    internal class UserColumnsChangedSubscription : DelayedSubscription
    {
        public UserColumnsChangedSubscription() : base(AsyncEventType.UserColumnsChanged)
        {
        }

        public override bool Equals<TU>(TU other)
        {
            var otherst = other as UserColumnsChangedSubscription;

            // A null or different-class argument fails the cast and returns false.
            return otherst != null
                && Type == otherst.Type
                && SessionId == otherst.SessionId;
        }
    }
}
