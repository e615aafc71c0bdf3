/*
 * Defines a serializable command over UsersRestrictionsModel, routed by the security adapter GUID
 * and the controller GUID it shares with ListDeviceUserCommand. It is persistent on every read. It
 * does not implement ICommandEditable, so it has no editable or viewable flags.
 */
using System;
using Miletia.Common.Models.DeviceSecurity;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceSecurity
{
    [Serializable]
    [Guid(UsersRestrictionsCommand.GUID)]
    public class UsersRestrictionsCommand : Command<UsersRestrictionsModel>
    {
        public const string GUID = "1DA1F53B-C810-491D-B56A-727E3123DA68";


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
            // GetType() takes the runtime type, so a subclass would report its own GuidAttribute
            // value.
            get { return GetType().GUID; }
        }

        /// <summary>
        /// Indica si comando es persistente
        /// </summary>
        public override bool IsPersistant
        {
            // Returns a constant, so persistence cannot be switched off through this property.
            get
            {
                return true;
            }
        }

        #endregion
    }
}
