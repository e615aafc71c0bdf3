/*
 * Defines a serializable command that carries a ConfigurationDisplayModel. It is identified by its
 * GUID constant and routed with the adapter and controller GUIDs that every device configuration
 * command here repeats. It reads as persistent and viewable on every call. Editability is a
 * per-instance flag that starts true. It also declares ICommandTray and ICommandAgent for this
 * model type, though no members for them appear in this class.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    /// <summary>
    /// GuidAttribute takes the GUID constant, so Type.GUID in CommandGuid returns that same value,
    /// and changing the constant changes the command's reported identity.
    /// </summary>
    [Serializable]
    [Guid(ConfigurationDisplayCommand.GUID)]
    public class ConfigurationDisplayCommand : Command<ConfigurationDisplayModel>, ICommandTray<ConfigurationDisplayModel>, ICommandAgent<ConfigurationDisplayModel>, ICommandEditable
    {
        public const string GUID = "A41CCF19-86B2-4F96-AB9B-96A27CDDB6C8";

        #region ICommand Members

        /// <summary>
        /// GUID cliente
        /// </summary>
        public override Guid AdapterGuid
        {
            get
            {
                // Each read parses a new Guid from the literal, and copies compare equal by value.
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
                // typeof names this class outright, so a derived class would still report this
                // class's GUID.
                return typeof(ConfigurationDisplayCommand).GUID;
            }
        }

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
