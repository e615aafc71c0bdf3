/*
 * Non-generic delayed subscription whose constructor fixes the event type to
 * AsyncEventType.CertificatesList and adds no state of its own.
 */
using Miletia.Async.EventArgs;
using Miletia.Dao;

namespace Miletia.Async
{
    internal class CertificatesListSubscription : DelayedSubscription
    {
        /// <summary>
        /// CertificatesListSubscription ctor.
        /// </summary>
        public CertificatesListSubscription()
            : base(AsyncEventType.CertificatesList)
        {
        }
    }
}
