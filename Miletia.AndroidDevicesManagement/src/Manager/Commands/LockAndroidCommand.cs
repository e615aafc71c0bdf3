/*
 * Command carrying a LockAndroidModel; CommandGuid comes from the class's Guid attribute through
 * GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("BDD501A2-F7B7-493E-9015-91426C48DB4C")]
public class LockAndroidCommand : AndroidCommand<LockAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
