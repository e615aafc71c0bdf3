/*
 * Maps credential provider permissions to their JSON strings with StringEnumConverter.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CredentialProviderPolicy
    {
        [EnumMember(Value = "CREDENTIAL_PROVIDER_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CREDENTIAL_PROVIDER_DISALLOWED")]
        CredentialProviderDisallowed,
        /// <summary>
        /// The except-system member is declared between the disallowed and allowed members, giving
        /// the integer values 1, 2 and 3; inserting a member here would shift those that follow.
        /// </summary>
        [EnumMember(Value = "CREDENTIAL_PROVIDER_DISALLOWED_EXCEPT_SYSTEM")]
        CredentialProviderDisallowedExceptSystem,
        [EnumMember(Value = "CREDENTIAL_PROVIDER_ALLOWED")]
        CredentialProviderAllowed,
    }
}
