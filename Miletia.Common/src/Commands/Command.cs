/*
 * Base types for commands. The non-generic Command declares the adapter, controller and command
 * GUIDs that every concrete command must supply, plus settable flags for initialization,
 * persistence, dependency, forced serialization, linking and monitoring, a notification and a
 * name. Command<T> layers a typed Model on top, constrained to IModelCommand, so code can reach it
 * either as an ICommand or as an ICommand<T>.
 */
using System;
using System.Xml.Serialization;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Notification;

namespace Miletia.Common.Commands
{
    /// <summary>
    ///   Define a command with its model
    /// </summary>
    [Serializable]
    public abstract class Command<T> : Command, ICommand<T>
        where T : IModelCommand
    {
        #region Properties

        /// <summary>
        ///   Model of the command
        /// </summary>
        public T Model { get; set; }
        #endregion
    }

    /// <summary>
    /// Abstract non-generic base, so commands of any model type can be handled through it;
    /// IsPersistant has a protected setter, so only subclasses can change it.
    /// </summary>
    [Serializable]
    public abstract class Command : ICommand
    {
        #region Fields and Properties

        /// <summary>Adapter what you to execude</summary>
        public abstract Guid AdapterGuid { get; }

        /// <summary>Controller in runtime</summary>
        public abstract Guid ControllerGuid { get; }

        /// <summary>Command unique Guid</summary>
        public abstract Guid CommandGuid { get; }

        /// <summary>
        /// Settable by anyone, unlike the abstract GUIDs that subclasses compute.
        /// </summary>
        public Guid WebGuid { get; set; }

        /// <summary>Notification</summary>
        public NotificationMessage Notification { get; set; }

        /// <summary>If the command is persistant will be save into the Database</summary>
        public virtual bool IsPersistant { get; protected set; }

        /// <summary>Command init</summary>
        public bool IsInit { get; set; }

        /// <summary>Dépend de la commande</summary>
        public int DependsOn { get; set; }

        /// <summary>Run the command only in persistance</summary>
        public virtual bool PlayOnlyInPersistance { get; set; }

        /// <summary>
        /// Bit that determine if we want to force serialization of the command even when the compression make it bigger.
        /// </summary>
        public virtual bool ForceSerialization { get; set; }

        /// <summary>Command name</summary>
        public string CommandName { get; set; }

        /// <summary>Command not linkable</summary>
        public bool IsNotLinkable { get; set; }

        /// <summary>
        /// Define if the command is a monitoring command.
        /// </summary>
        public bool RunForMonitoring { get; set; }
        #endregion
    }
}
