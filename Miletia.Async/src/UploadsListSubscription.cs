/*
 * Non-generic delayed subscription whose constructor binds it to AsyncEventType.UploadsList, with
 * no added state.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    internal class UploadsListSubscription : DelayedSubscription
    {
        /// <summary>
        /// UploadsListSubscription ctor.
        /// </summary>
        public UploadsListSubscription()
            : base(AsyncEventType.UploadsList)
        {
        }
    }
}
