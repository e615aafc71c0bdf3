/*
 * Levels a license can grant. Numbering continues after Expired = -1, so Free is 0, which is also
 * the default value of the enum.
 */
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
        /// <summary>A licence or trial whose end date has passed (below every valid level).</summary>
        Expired = -1,

        [Obsolete("No more used")]
        Free,

        [Obsolete("No more used")]
        Essential,

        [Obsolete("No more used")]
        Premium,
        /// <summary>
        /// Level given by the two-month trial from LicenseEngine.FreeLicense.
        /// </summary>
        Registered,
        Physical
    }
}
