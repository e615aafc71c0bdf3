namespace Miletia.Async
{
    /// <summary>
    /// Marks the data objects (notifications, VNC connections, registration info) the engine
    /// passes to the browsers in its event arguments.
    /// </summary>
    public interface IAsyncRequestData
    {
    }
}
