/*
 * Serializable command that carries a LaunchStartupCommandModel, with adapter and controller both
 * given the IAdapterCommon Guid. typeof fixes its CommandGuid to this class's Guid attribute.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class LaunchStartupCommands : CommandCommon<LaunchStartupCommandModel>
    {
        public const string GUID = "216A8E2D-084E-4F3F-A8CF-7FAA601DD4A9";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid CommandGuid { get => typeof(LaunchStartupCommands).GUID; }
    }
}
