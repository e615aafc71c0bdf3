/*
 * Chooses between installing on any network and installing only on unmetered ones.
 * StringEnumConverter reads and writes the EnumMember strings, and the zero default is
 * Unspecified.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NetworkTypeConstraint
    {
        [EnumMember(Value = "NETWORK_TYPE_CONSTRAINT_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "INSTALL_ON_ANY_NETWORK")]
        InstallOnAnyNetwork,
        [EnumMember(Value = "INSTALL_ON_UNMETERED_NETWORK")]
        InstallOnUnmeteredNetwork
    }
}
