/*
 * Describes a user account change: name, password, four account flags, a change-password flag, a
 * PasswordGeneration choice and a NumberDigits count.
 */
using System;

namespace Miletia.Common.Models.DeviceSecurity
{
    [Serializable()]
    public class DeviceAccountModel : IModelCommand
    {
        [Serializable()]
        public enum PasswordType
        {
            Normal = 0,

            /// <summary>
            /// mac > pass
            /// </summary>
            MacAddressAfter = 1,

            /// <summary>
            /// pass > mac
            /// </summary>
            MacAddressBefore = 2,

            // Names the web controllers use.
            None = Normal,
            /// <summary>
            /// Front and Prefixed share value 1 with MacAddressAfter, as None shares 0 with Normal;
            /// parsing any alias gives that value, but ToString may return any name for it.
            /// </summary>
            Front = MacAddressAfter,
            Prefixed = MacAddressAfter
        }

        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String UserAccount { get; set; }

        public String Password { get; set; }

        public Boolean ChangePasswordAtLogon { get; set; }

        public Boolean CannotChangePassword { get; set; }

        public Boolean PasswordNeverExpires { get; set; }

        public Boolean AccountDisabled { get; set; }

        public Boolean ChangePassword { get; set; }

        /// <summary>
        /// Normal, value 0, when not set.
        /// </summary>
        public DeviceAccountModel.PasswordType PasswordGeneration
        {
            get;
            set;
        }

        public Int32 NumberDigits { get; set; }

        public String Message { get; set; }
    }
}
