/*
 * Defines a serializable command that carries a ConfigurationKeyboardModel. Besides
 * ICommandEditable it declares ICommandAgent for that model, and no members for it appear here.
 * Routing uses the adapter and controller GUIDs shared by the device configuration commands.
 * Persistence is fixed at true, viewability is constant true, and editability is a flag that
 * starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationKeyboardCommand.GUID)]
    public class ConfigurationKeyboardCommand : Command<ConfigurationKeyboardModel>, ICommandAgent<ConfigurationKeyboardModel>, ICommandEditable
    {
        public const string GUID = "0D432181-BC40-4A52-A2D1-6D51633A56B3";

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
                return typeof(ConfigurationKeyboardCommand).GUID;
            }
        }

        /// <summary>
        /// Returns a constant, so reads give true whatever was assigned through the base.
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
