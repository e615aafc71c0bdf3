/*
 * Defines a serializable command that carries a ConfigurationDomainModel, with the same adapter
 * and controller GUIDs as the other device configuration commands. Several siblings fix
 * IsPersistant at true. This one instead hides the base property and passes both accessors
 * through, so persistence is whatever the base currently holds.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationDomainCommand.GUID)]
    public class ConfigurationDomainCommand : Command<ConfigurationDomainModel>, ICommandEditable
    {
        public const string GUID = "11141C0F-6801-4C25-B494-3C1B32D493E1";

        #region ICommand Members

        /// <summary>
        /// GUID cliente
        /// </summary>
        public override Guid AdapterGuid
        {
            get
            {
                return new Guid("A66D711F-7AAB-49D6-874D-6BD1B834D8F2");
            }
        }

        /// <summary>
        /// GUID servidor
        /// </summary>
        public override Guid ControllerGuid
        {
            get
            {
                return new Guid("44333B2A-0D3A-4A97-A73A-9AA7A3CA8D14");
            }
        }

        public override Guid CommandGuid
        {
            get
            {
                // GetType() returns the runtime type, so a derived class would report its own
                // GuidAttribute value instead of this class's constant.
                return GetType().GUID;
            }
        }

        /// <summary>
        /// The property is declared new, not override. A base-typed reference reaches the base
        /// property directly, but both paths read and write the one base value.
        /// </summary>
        public new bool IsPersistant
        {
            get
            {
                return base.IsPersistant;
            }
            set
            {
                base.IsPersistant = value;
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
        /// Indica si el comando es visible en una lista
        /// </summary>
        public bool IsViewable
        {
            get { return true; }
        }
    }
}
