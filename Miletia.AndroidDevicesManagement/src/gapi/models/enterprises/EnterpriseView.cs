/*
 * Enterprise view setting, carried in JSON as the EnumMember strings rather than C# member names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnterpriseView
    {
        /// <summary>
        /// Zero, so it is the default.
        /// </summary>
        [EnumMember(Value = "ENTERPRISE_VIEW_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "BASIC")]
        Basic, // Basic view.
    }
}
