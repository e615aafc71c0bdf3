/*
 * Describes a command: four identifying GUIDs of which only WebGuid is settable, its notification,
 * persistence and dependency settings, serialization and linking flags, a settable name and a
 * monitoring flag.
 */
using System;
using Miletia.Common.Models;
using Miletia.Common.Notification;

namespace Miletia.Common.Command
{
    public interface ICommand
    {
        Guid AdapterGuid { get; }
        Guid ControllerGuid { get; }
        Guid CommandGuid { get; }
        Guid WebGuid { get; set; }

        NotificationMessage Notification { get; }

        bool IsPersistant { get; }
        int DependsOn { get; set; }
        bool PlayOnlyInPersistance { get; set; }
        bool ForceSerialization { get; set; }

        string CommandName { get; set; }
        bool IsNotLinkable { get; set; }
        bool RunForMonitoring { get; set; }

    }
}
