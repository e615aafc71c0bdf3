/*
 * Lists the APN types as enum members whose JSON form is the EnumMember string; for example, Hipri
 * is written as HIPRI.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApnType
    {
        /// <summary>
        /// Unspecified has the integer value 0, and each later member counts up in declaration
        /// order, so inserting a member mid-list shifts the integers of all members after it.
        /// </summary>
        [EnumMember(Value = "APN_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "DEFAULT")]
        Default,
        [EnumMember(Value = "MMS")]
        Mms,
        [EnumMember(Value = "SUPL")]
        Supl,
        [EnumMember(Value = "DUN")]
        Dun,
        [EnumMember(Value = "HIPRI")]
        Hipri,
        [EnumMember(Value = "FOTA")]
        Fota,
        [EnumMember(Value = "IMS")]
        Ims,
        [EnumMember(Value = "CBS")]
        Cbs,
        [EnumMember(Value = "IA")]
        Ia,
        [EnumMember(Value = "EMERGENCY")]
        Emergency,
        [EnumMember(Value = "MCX")]
        Mcx,
        [EnumMember(Value = "XCAP")]
        Xcap,
    }
}
