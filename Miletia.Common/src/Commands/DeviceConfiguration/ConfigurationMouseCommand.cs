/*
 * Defines a serializable command that carries a ConfigurationMouseModel, declared as an
 * ICommandAgent for that model and routed by the shared device configuration adapter and
 * controller GUIDs. InitConfigMouseCommand carries the same model type under another GUID, so
 * CommandGuid is what tells the two apart. This one is persistent and viewable on every read, and
 * its editable flag starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationMouseCommand.GUID)]
    public class ConfigurationMouseCommand : Command<ConfigurationMouseModel>, ICommandAgent<ConfigurationMouseModel>, ICommandEditable
    {
        public const string GUID = "AFECC885-14A8-4FA6-AA35-6B76AB99F5D3";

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
                return typeof(ConfigurationMouseCommand).GUID;
            }
        }

        /// <summary>
        /// A constant getter, so any value stored through the base setter never shows here.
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
