/*
 * Serializable execution moments numbered by order, from Startup at 0 to Now at 4.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable]
    public enum ExecutionMoment
    {
        Startup,
        Shutdown,
        Logon,
        Logoff,
        Now
    }
}
