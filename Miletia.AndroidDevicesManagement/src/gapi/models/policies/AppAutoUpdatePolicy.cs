/*
 * Maps app auto-update choices to their JSON strings through StringEnumConverter and EnumMember.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    [Obsolete]
    public enum AppAutoUpdatePolicy
    {
        [EnumMember(Value = "APP_AUTO_UPDATE_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CHOICE_TO_THE_USER")]
        ChoiceToTheUser,
        [EnumMember(Value = "NEVER")]
        Never,
        [EnumMember(Value = "WIFI_ONLY")]
        WifiOnly,
        [EnumMember(Value = "ALWAYS")]
        Always,
    }
}
