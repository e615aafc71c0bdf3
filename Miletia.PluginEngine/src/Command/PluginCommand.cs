using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.PluginEngine.Model;

namespace Miletia.PluginEngine.Command
{
    [Serializable]
    [Guid( GUID )]
    public class PluginCommand : CommandCommon<PluginModel>
    {
        /// <summary>
        /// The fixed GUID is also the command type identifier returned by CommandGuid.
        /// </summary>
        public const string GUID = "C69FC69A-05BF-4A83-9F88-8F476FE418FD";

        #region Properties

        /// <summary>
        /// Define the type of the command
        /// </summary>
        public override Guid CommandGuid => typeof(PluginCommand).GUID;

        public override Guid ControllerGuid => new Guid("EE1A9951-73EC-4286-B788-D07C337CDB9C");

        /// <summary>
        /// Define which adapter will be used
        /// </summary>
        public override Guid AdapterGuid => new Guid( "16314C2A-BC5B-4834-B5F8-0DC2123FEC66" );

        public Guid PluginID { get; set; }

        #endregion
    }
}
