/*
 * Serializable command that carries a StartPersistantModeModel and blocks only when its model asks
 * for a reboot. It mirrors EndPersistantModeCommand, with the same adapter and controller, but has
 * its own Guid.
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
    public class StartPersistantModeCommand : CommandCommon<StartPersistantModeModel>, IBlockingCommand
    {
        public const string GUID = "AD02903A-D460-4672-A19B-7BA6BDB0049C";

        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;

        public override Guid ControllerGuid => new Guid("052937E6-C596-42D9-84E4-F88928F1218C");

        public override Guid CommandGuid => GetType().GUID;

        /// <summary>
        /// A null model gives false rather than throwing.
        /// </summary>
        public bool IsBlocking() => Model != null && Model.Reboot;
    }
}
