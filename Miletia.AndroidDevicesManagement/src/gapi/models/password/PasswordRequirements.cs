using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.password
{
    /// <summary>
    /// Password policy. The expiration timeout is stored as a duration string and exposed in whole
    /// minutes.
    /// </summary>
    [Serializable]
    public class PasswordRequirements
    {
        /// <summary>
        /// Holds the raw duration string as it appears on the wire. Only PasswordExpirationTimeout
        /// reads or writes it, converting to and from minutes.
        /// </summary>
        [JsonProperty(PropertyName = "passwordExpirationTimeout")]
        private string _passwordExpirationTimeout;

        /// The minimum allowed password length. A value of 0 means there is no
        /// restriction. Only enforced when passwordQuality is ALPHABETIC,
        /// ALPHANUMERIC, or COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumLength")]
        public int PasswordMinimumLength { get; set; }

        /// Minimum number of letters required in the password. Only applies when
        /// passwordQuality is COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumLetters")]
        public int PasswordMinimumLetters { get; set; }

        /// Minimum number of lower case letters required in the password. Only applies when
        /// passwordQuality is COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumLowerCase")]
        public int PasswordMinimumLowerCase { get; set; }

        /// Minimum number of non-letter characters (numerical digits or symbols) required in
        /// the password. Only applies when passwordQuality is COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumNonLetter")]
        public int PasswordMinimumNonLetter { get; set; }

        /// Minimum number of numerical digits required in the password. Only applies when
        /// passwordQuality is COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumNumeric")]
        public int PasswordMinimumNumeric { get; set; }

        /// Minimum number of symbols required in the password. Only applies when
        /// passwordQuality is COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumSymbols")]
        public int PasswordMinimumSymbols { get; set; }

        /// Minimum number of upper case letters required in the password. Only applies when
        /// passwordQuality is COMPLEX.
        [JsonProperty(PropertyName = "passwordMinimumUpperCase")]
        public int PasswordMinimumUpperCase { get; set; }

        /// The required password quality.
        [JsonProperty(PropertyName = "passwordQuality")]
        public PasswordQuality PasswordQuality { get; set; }

        /// The length of the password history. When the user resets their password, the
        /// new password must differ from the last passwordHistoryLength passwords. If set
        /// to 0, no password history requirement is enforced.
        [JsonProperty(PropertyName = "passwordHistoryLength")]
        public int PasswordHistoryLength { get; set; }

        /// The maximum number of failed password attempts before the device is wiped. This
        /// limit does not apply to authentication mechanisms other than passwords. A value
        /// of 0 means there is no restriction.
        [JsonProperty(PropertyName = "maximumFailedPasswordsForWipe")]
        public int MaximumFailedPasswordsForWipe { get; set; }

        /// <summary>
        /// <para>
        /// Password expiration timeout (minutes).
        /// </para>
        /// <para>
        /// A value of 0 means there is no password
        /// expiration.
        /// </para>
        /// </summary>
        [JsonIgnore]
        public long? PasswordExpirationTimeout
        {
            // A missing value or one that cannot be parsed yields null rather than throwing.
            get
            {
                TimeSpan? value;

                // Both a failed parse and a successful parse to a null TimeSpan count as "no
                // value".
                if (!DurationConverter.TryParse(_passwordExpirationTimeout, out value) || value == null)
                {
                    return null;
                }
                else
                {
                    // Convert.ToInt64 rounds fractional minutes to the nearest whole minute, with
                    // ties going to even. For example, "90s" is 1.5 minutes and becomes 2, and
                    // "150s" is 2.5 minutes and also becomes 2. Seconds below a minute are lost.
                    return Convert.ToInt64(value.Value.TotalMinutes);
                }
            }
            // Null clears the stored string, so the field is serialized as null.
            set
            {
                if (value == null)
                {
                    _passwordExpirationTimeout = null;
                    return;
                }

                // FromMinutes takes a double. For example, 1440 minutes becomes one day before it
                // is formatted as a duration string.
                TimeSpan? timeSpan = TimeSpan.FromMinutes(value.Value);

                _passwordExpirationTimeout = DurationConverter.ToString(timeSpan);
            }
        }

        /// The scope that the password requirements apply to.
        [JsonProperty(PropertyName = "passwordScope")]
        public PasswordPolicyScope PasswordScope { get; set; }

        /// <summary>
        /// Controls whether the user must enter the password to unlock the device.
        /// </summary>
        [JsonProperty(PropertyName = "requirePasswordUnlock")]
        public RequirePasswordUnlock RequirePasswordUnlock { get; set; }

        /// Controls whether Unified Lock (UL) is allowed on the device. Unified Lock allows a
        /// work challenge to also unlock the personal space and vice-versa. Corresponds to
        /// the DevicePolicyManager.LOCK_DISABLED_MANAGED_PROFILE.
        /// UNIFIED_LOCK_NOT_ALLOWED by default. This policy works only on Android 10 and
        /// above.
        [JsonProperty(PropertyName = "unifiedLockSettings")]
        public UnifiedLockSettings UnifiedLockSettings { get; set; }
    }
}
