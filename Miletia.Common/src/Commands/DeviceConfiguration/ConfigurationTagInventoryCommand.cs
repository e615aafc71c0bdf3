/*
 * Defines a serializable command that carries a ConfigurationTagInventoryModel, routed by the
 * shared device configuration adapter and controller GUIDs. It has no IsPersistant member, so
 * persistence comes from the base class. InitConfigurationTagInventoryCommand carries the same
 * model type under another GUID. Viewability is constant true, and editability is a flag that
 * starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable()]
    [Guid(ConfigurationTagInventoryCommand.GUID)]
    public class ConfigurationTagInventoryCommand : Command<ConfigurationTagInventoryModel>, ICommandEditable
    {
        public const string GUID = "9936F13E-B5C6-4E61-A968-A8BF77ED62DB";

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
                // typeof names this class, so a subclass would still report this GUID constant.
                return typeof(ConfigurationTagInventoryCommand).GUID;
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
