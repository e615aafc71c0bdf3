/*
 * Security-centre health for a device. Each protection area (firewall, auto-update, antivirus,
 * antispyware, internet settings, UAC, and the security-centre service) holds a
 * WSC_SECURITY_PROVIDER_HEALTH value, plus a free-text state. None of these properties carries a
 * reporting attribute.
 */
using System;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class DeviceSecurityPoco : Entity
    {
        public virtual WSC_SECURITY_PROVIDER_HEALTH Firewall { get; set; }
        public virtual WSC_SECURITY_PROVIDER_HEALTH AutoUpdate { get; set; }
        public virtual WSC_SECURITY_PROVIDER_HEALTH Antivirus { get; set; }
        public virtual WSC_SECURITY_PROVIDER_HEALTH Antispyware { get; set; }
        public virtual WSC_SECURITY_PROVIDER_HEALTH InternetSettings { get; set; }
        public virtual WSC_SECURITY_PROVIDER_HEALTH UACControl { get; set; }
        public virtual WSC_SECURITY_PROVIDER_HEALTH WSCService { get; set; }
        public virtual string State { get; set; }

    }
}
