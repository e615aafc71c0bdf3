/*
 * Command carrying a StopLostModeAndroidModel; CommandGuid is taken from the class's Guid
 * attribute through GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("52A1E359-EDC1-4287-A200-D51800D96379")]
public class StopLostModeAndroidCommand : AndroidCommand<StopLostModeAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
