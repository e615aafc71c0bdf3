/*
 * Defines a serializable command over ConfigurationMouseModel, the same model type as
 * ConfigurationMouseCommand, with the same adapter and controller GUIDs but its own GUID constant.
 * CommandGuid is what separates the two. It has no persistence override and no editable or
 * viewable members.
 */
using System;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(InitConfigMouseCommand.GUID)]
    public class InitConfigMouseCommand : Command<ConfigurationMouseModel>
    {
        public const string GUID = "E6DF29A2-DB5E-4E9C-B0FD-9F84A2035980";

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
                return typeof(InitConfigMouseCommand).GUID;
            }
        }
    }
}
