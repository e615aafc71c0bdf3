/*
 * Defines a serializable command over FtpUpdateModel, routed by the shared device configuration
 * adapter and controller GUIDs. Unlike ConfigurationFtpUpdateCommand, it does not implement
 * IBlockingCommand and has no editable members. It carries identity and routing only.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Models.DeviceConfiguration;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(InitFtpUpdateConfigurationCommand.GUID)]
    public class InitFtpUpdateConfigurationCommand : Command<FtpUpdateModel>
    {
        public const string GUID = "DECA3090-3287-46D9-996F-444AB8B71E29";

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
                return typeof(InitFtpUpdateConfigurationCommand).GUID;
            }
        }

        #endregion
    }
}
