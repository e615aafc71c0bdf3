namespace Miletia.Async.Tasks
{
    /// <summary>
    /// Data of one refresh sent to the browsers; Type names the event it belongs to.
    /// </summary>
    public abstract class AsyncTask : IAsyncRequestData
    {
        public abstract AsyncEventType Type { get; }
    }
}
