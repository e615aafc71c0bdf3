/*
 * Defines a purge command tied to PurgeModel that identifies its adapter, controller and itself by
 * GUIDs read through typeof(...).GUID.
 */
namespace Miletia.Common.Commands.Common
{
    using System;

    using Miletia.Common.Adapter;
    using Miletia.Common.Models.Common;

    /// <summary>
    /// Summary description for Purge
    /// </summary>
    [Serializable, System.Runtime.InteropServices.Guid(GUID)]
    public class PurgeCommand : CommandCommon<PurgeModel>
    {
        /// <summary>
        /// Passed to the class's Guid attribute, so CommandGuid returns this same value.
        /// </summary>
        public const string GUID = "DCCD5A98-43CA-490B-820A-7E33D2E1CB5B";

        #region Properties

        public override Guid AdapterGuid
        {
            get { return typeof(IAdapterCommon).GUID; }
        }

        /// <summary>
        /// Returns the same adapter interface GUID as AdapterGuid.
        /// </summary>
        public override Guid ControllerGuid
        {
            get { return typeof(IAdapterCommon).GUID; }
        }

        public override Guid CommandGuid
        {
            get { return typeof(PurgeCommand).GUID; }
        }

        #endregion
    }
}
