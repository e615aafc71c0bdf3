/*
 * Serializable command typed on the IModelCommand interface, so it takes any implementing model.
 * Its adapter and controller are both given the IAdapterCommon Guid, and it has no editable flags.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class UnlistmentCommand : CommandCommon<IModelCommand>
    {
        public const string GUID = "045AB58C-2D99-4084-A5F3-A4F1DAFB9244";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid CommandGuid { get => typeof(UnlistmentCommand).GUID; }
    }
}
