/*
 * Acts as a remoting lease sponsor. Once registered with a lease, it answers every renewal request
 * with the same time span given at construction, until Unregister removes it from that lease.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using System.Security;
using System.Security.Permissions;

namespace Miletia.Common.Notification
{
    [Serializable]
    public class SponsorCocaCola : ISponsor
    {
        private readonly ILease _lease;
        private readonly TimeSpan _timespan;

        public SponsorCocaCola(ILease lease, TimeSpan timespan)
        {
            _lease = lease;
            _timespan = timespan;
        }

        TimeSpan ISponsor.Renewal(ILease lease)
        {
            // The lease argument is only checked for null; the renewal length never depends on it
            // or on the stored lease.
            if(lease == null)
            {
                throw new ArgumentNullException("lease");
            }
            return _timespan;
        }

        [SecurityCritical]
        [SecurityTreatAsSafe]
        [SecurityPermission(SecurityAction.Assert, RemotingConfiguration = true)]
        public void Register()
        {
            _lease.Register(this);
        }

        [SecurityCritical]
        [SecurityTreatAsSafe]
        [SecurityPermission(SecurityAction.Assert, RemotingConfiguration = true)]
        public void Unregister()
        {
            _lease.Unregister(this);
        }
    }
}
