/*
 * Has only one permission besides Unspecified, APPROVE_APPS, which StringEnumConverter writes and
 * reads; any other string fails on read.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.webtokens
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WebTokenPermission
    {
        [EnumMember(Value = "WEB_TOKEN_PERMISSION_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "APPROVE_APPS")]
        ApproveApps
    }
}
