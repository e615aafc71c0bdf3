/*
 * Serializable command that carries a GenerateInventoryModel and has no editable flags. Both its
 * adapter and controller Guids are read from the IAdapterCommon interface type, so the two are
 * equal.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class GenerateInventoryCommand : CommandCommon<GenerateInventoryModel>
    {
        public const string GUID = "0BCF77A3-447E-4CEC-9538-BB7B3776A122";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid CommandGuid { get => typeof(GenerateInventoryCommand).GUID; }
    }
}
