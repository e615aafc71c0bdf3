/*
 * A read-only row linking an Android device to an agent's Guid.
 */
using System;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos.ReadOnly
{
    public class AndroidDeviceAgentReadOnlyPoco
    {
        public virtual AndroidDevicePoco AndroidDevice { get; set; }

        public virtual Guid Agent { get; set; }
    }
}
