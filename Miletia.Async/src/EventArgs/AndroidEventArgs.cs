/*
 * Android event payload, with a flag to update the current enterprise.
 */
namespace Miletia.Async.EventArgs
{
    public class AndroidEventArgs : AsyncEventArgs
    {
        public bool UpdateCurrentEnterprise { get; set; }
    }
}
