/*
 * Defines a serializable command that carries an FtpUpdateModel, with the same adapter and
 * controller GUIDs as the other device configuration commands. Through IBlockingCommand it reports
 * whether it blocks, judged from the model's Action. It neither overrides nor hides IsPersistant,
 * so persistence comes from the base class. Editability is a flag that starts true, and
 * viewability is constant true.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable()]
    [Guid(ConfigurationFtpUpdateCommand.GUID)]
    public class ConfigurationFtpUpdateCommand : Command<FtpUpdateModel>, IBlockingCommand, ICommandEditable
    {
        public const string GUID = "54D41BB5-63F7-49DA-A043-BACC048B3D00";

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
                return typeof(ConfigurationFtpUpdateCommand).GUID;
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when a model is present and its Action is anything but UpdateFile. A
        /// null Model gives false, and so does Action UpdateFile.
        /// </summary>
        public bool IsBlocking()
        {
            // The null test comes first, so the short-circuit && never reads Action on a missing
            // model.
            if (Model != null &&
                Model.Action != FtpUpdateAction.UpdateFile)
                return true;

            return false;
        }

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
