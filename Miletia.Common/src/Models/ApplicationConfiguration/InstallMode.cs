/*
 * Install modes numbered by order: Install is 0, Uninstall is 1 and Advertise is 2.
 */
using System;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    [Serializable]
    public enum InstallMode
    {
        Install,
        Uninstall,
        Advertise
    }

}
