/*
 * Model for deploying a policy, carrying a policy name, display name and enterprise name.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Models;

using System;

[Serializable]
public class DeployPolicyModel : AndroidModel
{
    public string PolicyName { get; set; }
    public string DisplayName { get; set; }
    public string EnterpriseName { get; set; }
}
