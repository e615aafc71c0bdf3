/*
 * Allows or disallows showing work contacts in the personal profile. StringEnumConverter maps the
 * short member names Allowed and Disallowed to the full EnumMember strings.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ShowWorkContactsInPersonalProfile
    {
        [EnumMember(Value = "SHOW_WORK_CONTACTS_IN_PERSONAL_PROFILE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "SHOW_WORK_CONTACTS_IN_PERSONAL_PROFILE_DISALLOWED")]
        Disallowed,
        [EnumMember(Value = "SHOW_WORK_CONTACTS_IN_PERSONAL_PROFILE_ALLOWED")]
        Allowed
    }
}
