/*
 * Command carrying a StartLostModeAndroidModel; CommandGuid is taken from the class's Guid
 * attribute through GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("CECA9C1D-B65D-410A-B25D-01AF73F0F978")]
public class StartLostModeAndroidCommand : AndroidCommand<StartLostModeAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
