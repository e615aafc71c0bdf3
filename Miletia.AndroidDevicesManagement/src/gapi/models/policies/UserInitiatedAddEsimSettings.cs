/*
 * Lets users add eSIMs or blocks them from doing so, serialized through StringEnumConverter as
 * ALLOW_ADDING_ESIMS or DISALLOW_ADDING_ESIMS. default(UserInitiatedAddEsimSettings) is
 * Unspecified.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UserInitiatedAddEsimSettings
    {
        [EnumMember(Value = "USER_INITIATED_ADD_ESIM_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ALLOW_ADDING_ESIMS")]
        AllowAddingEsims,
        [EnumMember(Value = "DISALLOW_ADDING_ESIMS")]
        DisallowAddingEsims
    }
}
