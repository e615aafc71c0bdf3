#region

using System;

#endregion

namespace Miletia.LicenseEngine.Models
{
    /// <summary>
    ///     Describe available registration levels
    /// </summary>
    public enum RegistrationLevel
    {
        [Obsolete("No more used")]
        Free,

        [Obsolete("No more used")]
        Essential,

        [Obsolete("No more used")]
        Premium,
        Registered
    }
}
