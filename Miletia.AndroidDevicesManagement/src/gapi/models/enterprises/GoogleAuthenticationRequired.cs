/*
 * Whether Google authentication is required, exchanged as JSON strings; StringEnumConverter writes
 * each member as its EnumMember value instead of its name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GoogleAuthenticationRequired
    {
        /// <summary>
        /// Zero, so an uninitialized field of this type holds it.
        /// </summary>
        [EnumMember(Value = "GOOGLE_AUTHENTICATION_REQUIRED_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "NOT_REQUIRED")]
        NotRequired, // Google authentication is not required.
        [EnumMember(Value = "REQUIRED")]
        Required, // Google authentication is required.
    }
}
