/*
 * Serializable install kinds numbered by declaration order, so Exe is 0 and Guid is 9.
 */
using System;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    [Serializable]
    public enum InstallType
    {
        Exe,
        Msi,
        Msu,
        Deb,
        Winget,
        Portable,
        Msix,
        WingetUpgrade,
        EXEOrCustom,
        Guid
    }
}
