/*
 * Declares the command whose result is an ActiveDirectoryInformationModel. The command and its
 * adapter and controller are each identified by a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [Guid(GUID)]
    public class ActiveDirectoryInformationCommand : Command<ActiveDirectoryInformationModel>
    {
        public const string GUID = "B0D4D4B4-2A0E-4CFA-94CC-07C757A6AED6";

        #region Implementations
        public override Guid AdapterGuid => new Guid("BA2BA5F8-238D-44F3-93A1-6AA6A1298924");
        public override Guid ControllerGuid => new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA");
        /// <summary>
        /// Reads the [Guid] attribute applied to the class, so it always equals GUID, and changing
        /// the constant changes this value too.
        /// </summary>
        public override Guid CommandGuid => typeof(ActiveDirectoryInformationCommand).GUID;
        #endregion
    }
}
