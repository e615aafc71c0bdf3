using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    /// <summary>
    /// The kind of account that backs the enterprise.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnterpriseType
    {
        /// <summary>
        /// Default value; an unset type is written as this code.
        /// </summary>
        [EnumMember(Value = "ENTERPRISE_TYPE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "MANAGED_GOOGLE_DOMAIN")]
        ManagedGoogleDomain, // The enterprise belongs to a managed Google domain.
        /// <summary>
        /// The subtype of such an enterprise is given by ManagedGooglePlayAccountsEnterpriseType.
        /// </summary>
        [EnumMember(Value = "MANAGED_GOOGLE_PLAY_ACCOUNTS_ENTERPRISE")]
        ManagedGooglePlayAccountsEnterprise, // The enterprise is a managed Google Play Accounts enterprise.
    }
}
