using Miletia.Async.Hubs;

namespace Miletia.Async.Events
{
    /// <summary>
    /// An event sent to the browsers as soon as it happens; each hub gets its own callback.
    /// </summary>
    public abstract class AsyncEventInstant
    {
        protected AsyncEventInstant(AsyncEventType type)
        {
            Type = type;
        }

        public AsyncEventType Type { get; }

        public abstract AsyncEventInstantCallback GetCallback(AsyncRequestHub hub);

        /// <summary>
        /// Pushes the task of e to the browser session it names.
        /// </summary>
        public void DoUpdate(bool instant, AsyncRequestSessionEventArgs e)
        {
            AsyncRequestEngine.Instance.RefreshVncProxy(e.SessionId, e.Task);
        }
    }

    /// <summary>
    /// Ties an instant event to the hub that delivers it.
    /// </summary>
    public abstract class AsyncEventInstantCallback
    {
        protected AsyncEventInstantCallback(AsyncEventInstant asyncEvent, AsyncRequestHub hub)
        {
            Event = asyncEvent;
            Hub = hub;
        }

        public AsyncEventInstant Event { get; }

        public AsyncRequestHub Hub { get; }
    }

    /// <summary>
    /// Callback of an event delivered to the sessions of the hub's caller.
    /// </summary>
    public abstract class AsyncEventInstantSessionCallback : AsyncEventInstantCallback
    {
        protected AsyncEventInstantSessionCallback(AsyncEventInstant asyncEvent, AsyncRequestHub hub) : base(asyncEvent, hub)
        {
        }
    }
}
