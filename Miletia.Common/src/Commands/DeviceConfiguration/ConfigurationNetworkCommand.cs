/*
 * Defines a serializable command that carries a NetworkInterfacesModel from the Inventory models,
 * routed by the shared device configuration adapter and controller GUIDs.
 * InitConfigurationNetworkCommand instead carries ConfigurationNetworkModel, so the two commands
 * hold different model types. This one reads as persistent and viewable on every call, with an
 * editable flag that starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.Inventory;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable()]
    [Guid(ConfigurationNetworkCommand.GUID)]
    public class ConfigurationNetworkCommand : Command<NetworkInterfacesModel>, ICommandEditable
    {
        public const string GUID = "7CF83012-9F36-4750-BBAE-955BBEB53B36";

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
                // typeof pins the GUID to this class's attribute, even for a subclass.
                return typeof(ConfigurationNetworkCommand).GUID;
            }
        }

        /// <summary>
        /// A constant getter, so a value set through the base setter never shows here.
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
