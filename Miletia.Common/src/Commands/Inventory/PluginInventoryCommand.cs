/*
 * Declares the command that returns a PluginInformationsModel. Its adapter GUID is the one
 * PluginCommand uses, and its controller GUID is the one ActiveDirectoryInformationCommand uses.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [Guid(GUID)]
    public class PluginInventoryCommand : Command<PluginInformationsModel>
    {
        public const string GUID = "A6EF9664-1FB1-4CA8-B58C-79DC0C4B6374";

        #region Implementations
        public override Guid AdapterGuid => new Guid("16314C2A-BC5B-4834-B5F8-0DC2123FEC66");
        public override Guid ControllerGuid => new Guid("AC0FBABD-1D0E-454F-834D-35169A87B0AA");
        /// <summary>
        /// Taken from the [Guid] attribute, so it matches GUID.
        /// </summary>
        public override Guid CommandGuid => typeof(PluginInventoryCommand).GUID;
        #endregion
    }
}
