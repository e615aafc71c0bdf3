/*
 * Delayed subscription for Android events, carrying AndroidEventArgs, whose Equals override
 * matches another subscription only when both are AndroidSubscription with the same event type and
 * session id.
 */
using System;
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    /// <summary>
    /// Android subscription class.
    /// </summary>
    internal class AndroidSubscription : DelayedSubscription<AndroidEventArgs>
    {

        /// <summary>
        /// AndroidSubscription ctor.
        /// </summary>
        public AndroidSubscription()
            : base(AsyncEventType.Android)
        {
        }

        public override bool Equals<TU>(TU other)
        {
            var otherst = other as AndroidSubscription;

            // A null or non-AndroidSubscription argument fails the cast and gives false.
            return otherst != null
                && Type == otherst.Type
                && SessionId == otherst.SessionId;
        }
    }
}
