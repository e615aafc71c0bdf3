/*
 * Defines two serializable commands over DeviceAccountModel. They share one adapter GUID and one
 * controller GUID and differ only in their GUID constants. DeviceAccountCommand is persistent on
 * every read and carries two settable flags, editability and viewability, both starting true.
 * InitAutoLogonCommand carries only identity and routing and takes persistence from the base
 * class. Their controller GUID differs from the one used by ListDeviceUserCommand and
 * UsersRestrictionsCommand, while the adapter GUID matches theirs.
 */
using System;
using System.Runtime.InteropServices;

using Miletia.Common.Command;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Common.Commands.DeviceSecurity
{
    [Serializable]
    [Guid(DeviceAccountCommand.GUID)]
    public class DeviceAccountCommand : Command<DeviceAccountModel>, ICommandEditable
    {
        public const string GUID = "D6846D4D-90B7-4E31-9DC3-63E28A1F4BF5";

        #region ICommand Members

        /// <summary>
        /// GUID cliente
        /// </summary>
        public override Guid AdapterGuid
        {
            get
            {
                return new Guid("69D9F157-F651-4569-AAAB-8DA097114098");
            }
        }

        /// <summary>
        /// GUID servidor
        /// </summary>
        public override Guid ControllerGuid
        {
            get
            {
                // This controller GUID is shared with InitAutoLogonCommand below but not with the
                // other security commands.
                return new Guid("E941CA16-A0DB-4859-A300-B1A4A2325250");
            }
        }

        public override Guid CommandGuid
        {
            // typeof names this class, so a subclass would still report this GUID constant.
            get { return typeof(DeviceAccountCommand).GUID; }
        }

        /// <summary>
        /// Indica si comando es persistente
        /// </summary>
        public override bool IsPersistant
        {
            // Returns a constant, so persistence stays on regardless of any base setter.
            get
            {
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Starts true, and only the IsEditable setter changes it.
        /// </summary>
        private bool isEditable = true;
        /// <summary>
        /// Permite editar un comando
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            set { isEditable = value; }
        }

        /// <summary>
        /// Starts true. Many commands here fix IsViewable at true, but this one has a setter, so a
        /// caller can hide a single instance.
        /// </summary>
        private bool isViewable = true;
        /// <summary>
        /// Indica si el comando es visible en una lista
        /// </summary>
        public bool IsViewable
        {
            get { return isViewable; }
            set
            {
                isViewable = value;
            }
        }
    }

    #region InitAutoLogonCommand

    /// <summary>
    /// Uses the same adapter and controller GUIDs as DeviceAccountCommand. Only its GUID constant,
    /// reported by CommandGuid, tells the two apart.
    /// </summary>
    [Serializable]
    [Guid(InitAutoLogonCommand.GUID)]
    public class InitAutoLogonCommand : Command<DeviceAccountModel>
    {
        public const string GUID = "6CDAACD9-7AB6-4548-980A-218D6C8F7D82";

        #region ICommand Members

        /// <summary>
        /// GUID cliente
        /// </summary>
        public override Guid AdapterGuid
        {
            get
            {
                return new Guid("69D9F157-F651-4569-AAAB-8DA097114098");
            }
        }

        /// <summary>
        /// GUID servidor
        /// </summary>
        public override Guid ControllerGuid
        {
            get
            {
                return new Guid("E941CA16-A0DB-4859-A300-B1A4A2325250");
            }
        }

        public override Guid CommandGuid
        {
            // typeof pins the result to this class's GuidAttribute, even for a subclass.
            get { return typeof(InitAutoLogonCommand).GUID; }
        }

        #endregion
    }

    #endregion
}
