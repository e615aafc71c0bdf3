/*
 * Serializable command that carries a FreeSpaceModel to the common adapter. It shares its
 * controller Guid with FlushAgentCommandQueueCommand and SleepCommand, is editable by default and
 * is always viewable.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class FreeSpaceCommand : CommandCommon<FreeSpaceModel>, ICommandEditable
    {
        public const string GUID = "7B296DE3-27F1-4559-9A7D-867D8C2DD98B";
        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;
        public override Guid ControllerGuid => new Guid("41126C2E-922A-4ED6-AC7D-B6BB08ED77DB");
        /// <summary>
        /// typeof keeps this value fixed even for an object of a derived type.
        /// </summary>
        public override Guid CommandGuid => typeof(FreeSpaceCommand).GUID;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
