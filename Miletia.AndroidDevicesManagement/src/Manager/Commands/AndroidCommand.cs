/*
 * Base class for serializable Android commands typed by their model. Each subclass reports itself
 * as editable and viewable, returns an empty adapter GUID and shares one fixed controller GUID.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Commands;

using System;
using Miletia.AndroidDevicesManagement.Manager.Models;
using Miletia.Common.Command;
using Miletia.Common.Commands;

[Serializable]
public abstract class AndroidCommand<T> : Command<T>, ICommandEditable, IAndroidCommand<T> where T : IAndroidModel
{
    public bool IsEditable => true;
    public bool IsViewable => true;

    public override Guid AdapterGuid => Guid.Empty;

    private Guid _controllerGuid = Guid.Parse("2BF3F819-CE12-40E8-AD0C-E9A83628882C");
    public override Guid ControllerGuid => _controllerGuid;
}
