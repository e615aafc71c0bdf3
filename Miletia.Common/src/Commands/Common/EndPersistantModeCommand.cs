/*
 * Serializable command that carries an EndPersistantModeModel and can block, depending on its
 * model. It shares its adapter and controller Guids with StartPersistantModeCommand.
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
    public class EndPersistantModeCommand : CommandCommon<EndPersistantModeModel>, IBlockingCommand
    {
        public const string GUID = "86768F49-7F34-4492-955E-C71B7DDDFE59";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => new Guid("052937E6-C596-42D9-84E4-F88928F1218C"); }

        public override Guid CommandGuid { get => typeof(EndPersistantModeCommand).GUID; }

        /// <summary>
        /// A null model gives false, and a model with Reboot set to true gives true, so a command
        /// without a model never blocks.
        /// </summary>
        public bool IsBlocking() => Model != null && Model.Reboot;
    }
}
