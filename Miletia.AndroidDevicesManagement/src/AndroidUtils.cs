/*
 * Builds a label for an enterprise: its Identifier on a SaaS server, otherwise its DisplayName,
 * followed by the enterprise id in parentheses.
 */
namespace Miletia.AndroidDevicesManagement;

using gapi;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.BaseConfiguration;

public static class AndroidUtils
{
    public static string GetFriendlyName(this AndroidEnterprisePoco enterprise)
    {
        var id = enterprise.Name.ExtractEnterpriseId();
        return (ConfigurationManager.IsSaasServer() ? $"{enterprise.Identifier}" : enterprise.DisplayName) + $" ({id})";
    }
}
