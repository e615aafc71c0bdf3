/*
 * Decoded license terms, level, seat count and expiry, which also form the JSON payload at the
 * core of a license file.
 */
#region

using System;

#endregion

namespace Miletia.LicenseEngine.Models
{
    [Serializable]
    public class LicenseInfo
    {
        [Obsolete("Never used")]
        public Version MinimumVersion { get; set; }

        public RegistrationLevel RegistrationLevel { get; set; }
        public int Quantity { get; set; }
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Compares all four properties. Null gives false and the same reference gives true;
        /// MinimumVersion goes through object.Equals, so two nulls match.
        /// </summary>
        public bool Equals(LicenseInfo licenseInfo)
        {
            if (licenseInfo == null) return false;
            if (ReferenceEquals(this, licenseInfo)) return true;

            return Equals(MinimumVersion, licenseInfo.MinimumVersion)
                   && RegistrationLevel == licenseInfo.RegistrationLevel
                   && Quantity == licenseInfo.Quantity
                   && ExpirationDate.Equals(licenseInfo.ExpirationDate);
        }
    }
}
