/*
 * Declares the notification command, which is also an ICommandTray and an ICommandEditable over
 * the same NotificationModel. It stays editable until a caller sets IsEditable to false, and it
 * always reports itself viewable.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Notification;

namespace Miletia.Common.Commands.Notification
{
    [Serializable]
    [Guid(GUID)]
    public class NotificationCommand : Command<NotificationModel>, ICommandTray<NotificationModel>, ICommandEditable
    {
        public const string GUID = "91B72220-FE4A-4E96-970D-1CAFCA7DAFCF";

        #region Implementations
        public override Guid AdapterGuid => new Guid("EA3A7BAD-1121-479D-9780-E8A6323ED140");
        public override Guid ControllerGuid => new Guid("9A3FB0D2-251B-4C02-8808-E16CE4CF1234");
        /// <summary>
        /// Comes from the [Guid] attribute, so it equals GUID.
        /// </summary>
        public override Guid CommandGuid => typeof(NotificationCommand).GUID;
        #endregion

        #region Properties
        /// <summary>
        /// <see cref="ICommandEditable.IsEditable"/>
        /// </summary>
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        /// <summary>
        /// <see cref="ICommandEditable.IsViewable"/>
        /// </summary>
        public bool IsViewable { get => true; }
        #endregion

        #region Variables
        /// <summary>
        /// Starts true, so a new instance is editable; IsEditable reads and writes this field
        /// directly, with no checks.
        /// </summary>
        private bool isEditable = true;
        #endregion
    }
}
