using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.RemoteServices.ReadOnly
{
    /// <summary>
    /// Read-only details row for ProViewer, including the last connectivity pulse.
    /// </summary>
    [DataContract(Name = "proViewerDetails", Namespace = "domain.remoteservices.manager.miletia")]
    public class ProViewerDetailsPoco : Entity
    {
        /// <summary>
        /// Type
        /// </summary>
        public virtual String Type { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        public virtual String Version { get; set; }
        /// <summary>
        /// Feature Kvnc installée
        /// </summary>
        public virtual Boolean FeatureInstalled { get; set; }

        /// <summary>
        /// Nombre d'essai vain d'install
        /// </summary>
        public virtual Int32 InstallTries { get; set; }

        /// <summary>
        /// The last pulse connectivity tersting
        /// </summary>
        public virtual LastPulseConnectivityPoco LastPulseDetails { get; set; }

    }
}
