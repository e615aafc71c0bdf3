/*
 * Represents the always-on choice as JSON strings through StringEnumConverter.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AlwaysOnSetting
    {
        [EnumMember(Value = "ALWAYS_ON_SETTING_UNSPECIFIED")]
        Unspecified,
        /// <summary>
        /// The member name and its JSON string differ here: AlwaysOnTrue is written and read as
        /// ALWAYS_ON.
        /// </summary>
        [EnumMember(Value = "ALWAYS_ON")]
        AlwaysOnTrue,
        [EnumMember(Value = "NOT_ALWAYS_ON")]
        AlwaysOnFalse,
    }
}
