/*
 * Defines a serializable command over ConfigurationNetworkModel, routed by the shared device
 * configuration adapter and controller GUIDs. ConfigurationNetworkCommand carries
 * NetworkInterfacesModel instead. This command has no persistence override and no editable or
 * viewable members.
 */
using System;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable()]
    [Guid(InitConfigurationNetworkCommand.GUID)]
    public class InitConfigurationNetworkCommand : Command<ConfigurationNetworkModel>
    {
        public const string GUID = "92F3C652-3981-4DF6-AF7F-9D9CF3555CB5";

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
                return typeof(InitConfigurationNetworkCommand).GUID;
            }
        }
    }
}
