/*
 * Defines a serializable command that carries a ConfigurationTimeZoneModel, routed through the
 * adapter and controller GUIDs shared by the device configuration commands. It overrides
 * IsPersistant to return true on every read. IsViewable is constant true, and IsEditable wraps a
 * field that starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationTimeZoneCommand.GUID)]
    public class ConfigurationTimeZoneCommand : Command<ConfigurationTimeZoneModel>, ICommandEditable
    {
        public const string GUID = "A0EFBD33-6931-40B4-B4A7-2AD137FE4F8F";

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
                // typeof pins the result to this class's GuidAttribute, even for a subclass.
                return typeof(ConfigurationTimeZoneCommand).GUID;
            }
        }

        /// <summary>
        /// The constant getter means reads give true whatever the base setter stored.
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
