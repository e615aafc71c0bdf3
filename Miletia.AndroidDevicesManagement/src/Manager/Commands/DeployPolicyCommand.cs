/*
 * Command carrying a DeployPolicyModel; CommandGuid comes from the class's Guid attribute through
 * GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("4D312B67-23F9-4401-A88D-B10E6B9A3735")]
public class DeployPolicyCommand : AndroidCommand<DeployPolicyModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
