/*
 * Serializable priority command that carries a FlushAgentCommandQueueModel to the common adapter.
 * Unlike the other editable commands here, it starts out not editable and is never viewable.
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
    public class FlushAgentCommandQueueCommand : CommandCommon<FlushAgentCommandQueueModel>, ICommandEditable, IPriorityCommand
    {
        public const string GUID = "90A2C237-2848-4E1F-9CC8-58EF09C514AC";

        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;
        public override Guid ControllerGuid => new Guid("41126C2E-922A-4ED6-AC7D-B6BB08ED77DB");
        public override Guid CommandGuid => GetType().GUID;

        /// <summary>
        /// Starts false, and a caller may still set it to true, while IsViewable stays false either
        /// way.
        /// </summary>
        private bool isEditable = false;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => false; }
    }
}
