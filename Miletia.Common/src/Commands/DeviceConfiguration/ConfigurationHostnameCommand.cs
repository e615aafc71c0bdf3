/*
 * Defines a serializable command that carries a ConfigurationHostnameModel, routed by the adapter
 * and controller GUIDs shared across device configuration commands. It overrides IsPersistant with
 * a getter that returns true on every read. IsViewable is constant true. Editability lives in one
 * instance field.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationHostnameCommand.GUID)]
    public class ConfigurationHostnameCommand : Command<ConfigurationHostnameModel>, ICommandEditable
    {
        public const string GUID = "5127DA77-9195-491F-BCB6-DAE4AAD557EC";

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
                // GetType() takes the runtime type, so a derived class would report its own
                // GuidAttribute GUID.
                return GetType().GUID;
            }
        }

        /// <summary>
        /// The override has only a getter that returns a constant. Whatever the base setter stores,
        /// reads through this property give true.
        /// </summary>
        public override bool IsPersistant
        {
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
        /// Indica si el comando es visible en una lista
        /// </summary>
        public bool IsViewable
        {
            get { return true; }
        }
    }
}
