/*
 * Maps the cross-profile app functions choice to JSON strings through StringEnumConverter, writing
 * the EnumMember value rather than the member name.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CrossProfileAppFunctions
    {
        [EnumMember(Value = "CROSS_PROFILE_APP_FUNCTIONS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CROSS_PROFILE_APP_FUNCTIONS_DISALLOWED")]
        CrossProfileAppFunctionsDisallowed,
        [EnumMember(Value = "CROSS_PROFILE_APP_FUNCTIONS_ALLOWED")]
        CrossProfileAppFunctionsAllowed,
    }
}
