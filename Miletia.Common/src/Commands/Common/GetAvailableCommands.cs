/*
 * Serializable command typed on the IModelCommand interface rather than on a concrete model, so
 * any model that implements it can be attached. Its adapter and controller Guids both come from
 * IAdapterCommon.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class GetAvailableCommands : CommandCommon<IModelCommand>
    {
        public const string GUID = "98789115-F969-456D-AD26-DC59DEE05699";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid CommandGuid { get => typeof(GetAvailableCommands).GUID; }
    }
}
