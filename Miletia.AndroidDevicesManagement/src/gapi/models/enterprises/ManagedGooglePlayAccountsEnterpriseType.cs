using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    /// <summary>
    /// Who manages a managed Google Play Accounts enterprise.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ManagedGooglePlayAccountsEnterpriseType
    {
        /// <summary>
        /// Default value when the manager is not given.
        /// </summary>
        [EnumMember(Value = "MANAGED_GOOGLE_PLAY_ACCOUNTS_ENTERPRISE_TYPE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "CUSTOMER_MANAGED")]
        CustomerManaged, // The account is managed by the customer.
        [EnumMember(Value = "EMM_MANAGED")]
        EmmManaged, // The account is managed by the EMM.
    }
}
