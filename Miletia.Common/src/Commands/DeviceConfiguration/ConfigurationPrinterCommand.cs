/*
 * Defines a serializable command that carries a ConfigurationPrinterModel, routed by the same
 * adapter and controller GUIDs as the other device configuration commands. It implements no
 * ICommandEditable and has no persistence override, so it has no editable or viewable members and
 * takes persistence from the base.
 */
using System;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationPrinterCommand.GUID)]
    public class ConfigurationPrinterCommand : Command<ConfigurationPrinterModel>
    {
        public const string GUID = "79118346-C79D-4169-A6B2-1A59AF8F4EE2";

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
                return typeof(ConfigurationPrinterCommand).GUID;
            }
        }

        #endregion
    }
}
