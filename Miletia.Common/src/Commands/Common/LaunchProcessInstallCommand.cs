/*
 * Serializable, persistent command typed on the IModelCommand interface, so any implementing model
 * fits. Its adapter and controller both use the IAdapterCommon Guid.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class LaunchProcessInstallCommand : CommandCommon<IModelCommand>
    {
        public const string GUID = "9200603B-B7EB-4FA3-9671-C1E0B02502E9";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid CommandGuid { get => typeof(LaunchProcessInstallCommand).GUID; }

        /// <summary>
        /// Reads return true on every instance, because only the getter is overridden.
        /// </summary>
        public override bool IsPersistant => true;
    }
}
