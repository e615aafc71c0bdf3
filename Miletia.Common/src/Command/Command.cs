/*
 * Command base types. The non-generic class carries identity GUIDs and scheduling flags. The
 * generic layer adds a settable typed model, which also satisfies the read-only Model of
 * ICommand<T>.
 */
using System;
using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    using Miletia.Common.Notification;

    public abstract class Command<T> : Command, ICommand<T> where T : IModelCommand
    {
        public T Model { get; set; }
    }

    public abstract class Command : ICommand
    {
        public Guid WebGuid { get; set; }
        /// <summary>
        /// These identifiers are abstract, so each concrete command must supply its fixed adapter,
        /// controller and command identifiers.
        /// </summary>
        public abstract Guid AdapterGuid { get; }
        public abstract Guid ControllerGuid { get; }
        public abstract Guid CommandGuid { get; }
        public NotificationMessage Notification { get; }

        public virtual bool IsPersistant { get; protected set; }

        public int DependsOn { get; set; }

        /// <summary>
        /// Both flags default to false unless a derived command overrides or sets them.
        /// </summary>
        public virtual bool PlayOnlyInPersistance { get; set; } = false;

        public virtual bool ForceSerialization { get; set; } = false;

        public string CommandName { get; set; }

        public bool IsNotLinkable { get; set; } = false;
    }
}
