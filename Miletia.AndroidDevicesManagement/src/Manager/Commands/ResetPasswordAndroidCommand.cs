/*
 * Command carrying a ResetPasswordAndroidModel; CommandGuid is taken from the class's Guid
 * attribute through GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("35B8557B-57B0-400C-BB8E-4FBAE0A1FCE8")]
public class ResetPasswordAndroidCommand : AndroidCommand<ResetPasswordAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
