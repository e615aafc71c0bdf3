using Miletia.Async.EventArgs;
using Miletia.Async.Tasks;

namespace Miletia.Async.Events
{
    /// <summary>
    /// An instant event's data for one browser session.
    /// </summary>
    public class AsyncRequestSessionEventArgs : AsyncEventArgs
    {
        public AsyncRequestSessionEventArgs(AsyncTask task, string sessionId)
        {
            Task = task;
            SessionId = sessionId;
        }

        public AsyncTask Task { get; }

        public string SessionId { get; }
    }
}
