/*
 * Reports a BigQuery state: active, or one of three problems, read and written by
 * StringEnumConverter. STATE_UNSPECIFIED and ACTIVE also appear in SubscriptionState, but each
 * type converts on its own.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BigQueryState
    {
        [EnumMember(Value = "STATE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ACTIVE")]
        Active,
        [EnumMember(Value = "PERMISSION_DENIED")]
        PermissionDenied,
        [EnumMember(Value = "NOT_FOUND")]
        NotFound,
        [EnumMember(Value = "SCHEMA_MISMATCH")]
        SchemaMismatch
    }
}
