/*
 * Command carrying a RelinquishOwnershipAndroidModel; its CommandGuid is taken from the class's
 * Guid attribute through GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("3F7C6B39-570B-43A2-82E3-E6A816CDB902")]
public class RelinquishOwnershipAndroidCommand : AndroidCommand<RelinquishOwnershipAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
