/*
 * Declares the command that returns a NetworksBaseModel. It pairs the adapter GUID of the hardware
 * and partition commands with the controller GUID of ActiveDirectoryInformationCommand.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Agent;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [Guid(GUID)]
    public class NetworksInformationLightCommand : Command<NetworksBaseModel>
    {
        public const string GUID = "31B6D347-E279-42D4-93CB-8A8094D5B170";

        #region Implementations
        public override Guid AdapterGuid => new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9");
        public override Guid ControllerGuid => new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA");
        /// <summary>
        /// Resolved through the class's [Guid] attribute, so it stays equal to GUID.
        /// </summary>
        public override Guid CommandGuid => typeof(NetworksInformationLightCommand).GUID;
        #endregion
    }
}
