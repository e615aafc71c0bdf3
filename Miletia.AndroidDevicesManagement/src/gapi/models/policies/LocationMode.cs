using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Maps location mode choices to JSON strings through StringEnumConverter.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LocationMode
    {
        [EnumMember(Value = "LOCATION_MODE_UNSPECIFIED")]
        Unspecified,
        /// <summary>
        /// The four members marked Obsolete, HighAccuracy, SensorsOnly, BatterySaving and Off, make
        /// the compiler warn where C# code names them. They still keep their EnumMember strings and
        /// integer values 1 to 4, so JSON carrying those strings still reads into them.
        /// </summary>
        [EnumMember(Value = "HIGH_ACCURACY")]
        [Obsolete]
        HighAccuracy,
        [EnumMember(Value = "SENSORS_ONLY")]
        [Obsolete]
        SensorsOnly,
        [EnumMember(Value = "BATTERY_SAVING")]
        [Obsolete]
        BatterySaving,
        [EnumMember(Value = "OFF")]
        [Obsolete]
        Off,
        /// <summary>
        /// The non-obsolete members that follow have integer values 5, 6 and 7.
        /// </summary>
        [EnumMember(Value = "LOCATION_USER_CHOICE")]
        LocationUserChoice,
        [EnumMember(Value = "LOCATION_ENFORCED")]
        LocationEnforced,
        [EnumMember(Value = "LOCATION_DISABLED")]
        LocationDisabled,
    }
}
