using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// JSON uses the EnumMember texts. Unspecified is 0, the value of an unset field, and is not a
    /// result.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ClearingResult
    {
        /// <summary>
        /// Unspecified result.
        /// </summary>
        [EnumMember(Value = "CLEARING_RESULT_UNSPECIFIED")]
        Unspecified,

        /// <summary>
        /// Clearing got succeeded.
        /// </summary>
        [EnumMember(Value = "SUCCESS")]
        Success,

        /// <summary>
        /// App was not found.
        /// </summary>
        [EnumMember(Value = "APP_NOT_FOUND")]
        AppNotFound,

        /// <summary>
        /// Data clearing is not allowed for this app.
        /// </summary>
        [EnumMember(Value = "APP_PROTECTED")]
        AppProtected,

        /// <summary>
        /// Android API level is not supported.
        /// </summary>
        [EnumMember(Value = "API_LEVEL")]
        ApiLevel
    }
}
