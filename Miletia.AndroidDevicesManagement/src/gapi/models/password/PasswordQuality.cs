using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.password
{
    /// <summary>
    /// Password rule levels. Older levels from BIOMETRIC_WEAK to COMPLEX name exact character
    /// rules; the COMPLEXITY_ levels name only a grade.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PasswordQuality
    {
        /// <summary>
        /// Default value, so an unset quality is written as this code.
        /// </summary>
        [EnumMember(Value = "PASSWORD_QUALITY_UNSPECIFIED")]
        Unspecified, // Not set.
        [EnumMember(Value = "BIOMETRIC_WEAK")]
        BiometricWeak, // A low-security biometric recognition technology is required at minimum.
        /// <summary>
        /// Any password is accepted, so this is the weakest level that still requires one.
        /// </summary>
        [EnumMember(Value = "SOMETHING")]
        Something, // A password is required, but there are no restrictions on what it contains.
        /// <summary>
        /// At least 4 digits and digits only, e.g. "1234" passes and "12a4" fails.
        /// </summary>
        [EnumMember(Value = "NUMERIC")]
        Numeric, // The user must enter a numeric password (at least 4 digits), but there can't be other (i.e. non-numeric) characters in the password. If using a widget instead of seamless biometric unlock, lockscreen shows PIN lock screen.
        /// <summary>
        /// Repeating or ordered digit runs are refused, e.g. 4444, 1234 and 2468 are refused, while
        /// 1739 is accepted.
        /// </summary>
        [EnumMember(Value = "NUMERIC_COMPLEX")]
        NumericComplex, // The user must enter a numeric password, which can't contain repeating (4444) or ordered (1234, 4321, 2468) sequences of digits. Defaults to PIN lock when using a widget, even with biometric unlock since seamless flow is not supported.
        [EnumMember(Value = "ALPHABETIC")]
        Alphabetic, // The user must enter a password containing at least letters. If using a widget instead of seamless biometric unlock, lockscreen shows password lock screen.
        [EnumMember(Value = "ALPHANUMERIC")]
        Alphanumeric, // The user must enter a password containing at least both letters and numbers. If using a widget instead of seamless biometric unlock, lockscreen shows password lock screen.
        /// <summary>
        /// Needs a letter, a digit and a symbol together, e.g. "a1!" meets the character rule.
        /// </summary>
        [EnumMember(Value = "COMPLEX")]
        Complex, // The user must enter a password containing at least a letter, a numerical digit and a special symbols. Default to password lock when using a widget, even with biometric unlock since seamless flow is not supported.
        /// <summary>
        /// The COMPLEXITY_ levels do not list character rules, so the examples above do not apply
        /// to them.
        /// </summary>
        [EnumMember(Value = "COMPLEXITY_LOW")]
        ComplexityLow, // Low password complexity.
        [EnumMember(Value = "COMPLEXITY_MEDIUM")]
        ComplexityMedium, // Medium password complexity.
        [EnumMember(Value = "COMPLEXITY_HIGH")]
        ComplexityHigh, // High password complexity.
    }
}
