/*
 * Common state for every subscription: the owning session, the event type fixed at construction,
 * and a logger. Equals, which matches type and session, is what AsyncRequestEngine.Subscribe uses
 * to skip duplicates. The engine calls Dispose when it removes a subscription; here Dispose does
 * nothing, and delayed subscriptions override it to stop their timer.
 */
using Miletia.Common.Logging;

namespace Miletia.Async
{
    /// <summary>
    /// Base class for subscriptions
    /// </summary>
    internal abstract class SubscriptionBase : IAsyncSubscription
    {
        #region Data members

        /// <summary>
        /// Logger
        /// </summary>
        protected readonly ILogger _logger;

        #endregion

        #region IAsyncSubscription Members

        /// <summary>
        /// The session id
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// The subscribed event type
        /// </summary>
        public AsyncEventType Type { get; }

        #endregion

        #region Public Members

        /// <summary>
        /// Compare subscriptions with specified subscription
        /// </summary>
        public virtual bool Equals<T>(T other) where T : IAsyncSubscription
        {
            if (other != null)
            {
                return Type == other.Type && SessionId == other.SessionId;
            }
            return false;
        }

        #endregion

        #region Ctor

        protected SubscriptionBase(AsyncEventType type)
        {
            // Every subscription logs under the engine's logger name, AsyncRequestEngine.
            _logger = Logger.GetLogger(this, "AsyncRequestEngine");
            Type = type;
        }

        #endregion
        
        #region String representation

        public override string ToString()
        {
            // Example output: "DevicesList [session id]"; the subscription classes with a Key
            // replace this format with their own.
            return $"{Type} [{SessionId}]";
        }

        #endregion

        #region IDisposable Support
        public virtual void Dispose()
        {
        }
        #endregion


    }
}
