/*
 * Command carrying a RebootAndroidModel; CommandGuid comes from the class's Guid attribute through
 * GetType().GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using System.Runtime.InteropServices;
using Miletia.AndroidDevicesManagement.Manager.Models;

[Serializable]
[Guid("6CE4C309-77C3-42CF-BE17-4266085AA958")]
public class RebootAndroidCommand : AndroidCommand<RebootAndroidModel>
{
    public override Guid CommandGuid => GetType().GUID;
}
