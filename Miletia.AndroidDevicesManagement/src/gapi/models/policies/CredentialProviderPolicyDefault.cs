/*
 * Converts the default credential provider setting between JSON strings and enum members; each
 * member's JSON form keeps the DEFAULT in its EnumMember string, such as
 * CREDENTIAL_PROVIDER_DEFAULT_ALLOWED.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CredentialProviderPolicyDefault
    {
        /// <summary>
        /// Unspecified is member 0, so default(CredentialProviderPolicyDefault) has this value.
        /// </summary>
        [EnumMember(Value = "CREDENTIAL_PROVIDER_POLICY_DEFAULT_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CREDENTIAL_PROVIDER_DEFAULT_DISALLOWED")]
        CredentialProviderDefaultDisallowed,
        [EnumMember(Value = "CREDENTIAL_PROVIDER_DEFAULT_DISALLOWED_EXCEPT_SYSTEM")]
        CredentialProviderDefaultDisallowedExceptSystem,
        [EnumMember(Value = "CREDENTIAL_PROVIDER_DEFAULT_ALLOWED")]
        CredentialProviderDefaultAllowed,
    }
}
