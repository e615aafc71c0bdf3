/*
 * Defines a serializable command over ConfigurationTagInventoryModel, the same model type as
 * ConfigurationTagInventoryCommand, with the same adapter and controller GUIDs but its own GUID
 * constant. It has no persistence override and no editable or viewable members.
 */
using System;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable()]
    [Guid(InitConfigurationTagInventoryCommand.GUID)]
    public class InitConfigurationTagInventoryCommand : Command<ConfigurationTagInventoryModel>
    {
        public const string GUID = "D9A1D187-6C4B-444D-B58E-36EB65D2D112";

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
                return typeof(InitConfigurationTagInventoryCommand).GUID;
            }
        }

        #endregion
    }

}
