/*
 * Declares the plugin command, the only command here built on CommandCommon rather than Command.
 * It carries a PluginModel plus a PluginID that callers set.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Plugin;

namespace Miletia.Common.Commands.Plugin
{
    [Serializable]
    [Guid(GUID)]
    public class PluginCommand : CommandCommon<PluginModel>
    {
        public const string GUID = "C69FC69A-05BF-4A83-9F88-8F476FE418FD";

        #region Implementations
        public override Guid CommandGuid => typeof(PluginCommand).GUID;
        public override Guid ControllerGuid => new Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C");
        public override Guid AdapterGuid => new Guid("16314C2A-BC5B-4834-B5F8-0DC2123FEC66");
        #endregion

        /// <summary>
        /// A plain auto-property with no validation, which keeps its default value until it is
        /// assigned.
        /// </summary>
        public Guid PluginID { get; set; }
    }
}
