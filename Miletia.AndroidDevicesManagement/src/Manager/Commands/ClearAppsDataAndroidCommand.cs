/*
 * Command carrying a ClearAppsDataAndroidModel; CommandGuid comes from the class's Guid attribute
 * through GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("FE99E3A9-9A57-4D35-8869-EB1E91C63446")]
public class ClearAppsDataAndroidCommand : AndroidCommand<ClearAppsDataAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
