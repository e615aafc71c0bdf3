/*
 * Defines a serializable command over DeviceUsersModel. Its adapter GUID is the security one, and
 * its controller GUID is shared with UsersRestrictionsCommand. It is the only shown command whose
 * IsPersistant override returns false, and it implements no ICommandEditable, so it has no
 * editable or viewable flags.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Common.Commands.DeviceSecurity
{
    [Serializable]
    [Guid(ListDeviceUserCommand.GUID)]
    public class ListDeviceUserCommand : Command<DeviceUsersModel>
    {
        public const string GUID = "BD5E6EA7-DA1D-4D56-AA7C-6B198F82ABF9";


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
                return new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F");
            }
        }

        public override Guid CommandGuid
        {
            // GetType() resolves at runtime, so a derived class would report its own GUID.
            get { return GetType().GUID; }
        }

        /// <summary>
        /// Indica si comando es persistente
        /// </summary>
        public override bool IsPersistant
        {
            // Returns a constant false, so reads give false whatever the base setter stored.
            get
            {
                return false;
            }
        }

        #endregion
    }
}
