/*
 * Command contracts. The non-generic interface exposes identity GUIDs, a notification and
 * scheduling flags. The covariant generic interface adds a typed model, so an ICommand<SomeModel>
 * converts to ICommand<IModelCommand>, the form the adapters take.
 */
using System;
using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    using Miletia.Common.Notification;

    public interface ICommand<out T> : ICommand where T : IModelCommand
    {
        new T Model { get; }
    }

    public interface ICommand
    {
        Guid WebGuid { get; set; }

        Guid AdapterGuid { get; }

        Guid ControllerGuid { get; }

        Guid CommandGuid { get; }

        NotificationMessage Notification { get; }

        bool IsPersistant { get; }

        int DependsOn { get; set; }

        bool PlayOnlyInPersistance { get; set; }

        bool ForceSerialization { get; set; }

        string CommandName { get; set; }

        bool IsNotLinkable { get; set; }
    }
}
