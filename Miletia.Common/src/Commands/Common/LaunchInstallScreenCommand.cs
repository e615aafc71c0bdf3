/*
 * Serializable command that carries a LaunchInstallScreenModel, with both adapter and controller
 * set to the IAdapterCommon Guid. Its CommandGuid is taken from the runtime type, so a subclass
 * would report its own Guid.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class LaunchInstallScreenCommand : CommandCommon<LaunchInstallScreenModel>
    {
        public const string GUID = "74A4CF4D-9E0C-4285-9C37-8093C2AAB027";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid CommandGuid { get => GetType().GUID; }
    }
}
