using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Common.Roles;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.RemoteServices.ReadOnly
{
    /// <summary>
    /// Read-only details row for VNC, including the last connectivity pulse.
    /// </summary>
    [DataContract(Name = "vncDetails", Namespace = "domain.remoteservices.manager.miletia")]
    public class VncDetailsPoco : Entity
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
        /// Flag agent versio vnc embedded ou non
        /// </summary>
        public virtual Boolean ServiceEmbedded { get; set; }

        /// <summary>
        /// Feature Kvnc installée
        /// </summary>
        public virtual Boolean FeatureInstalled { get; set; }

        /// <summary>
        /// Nombre d'essai vain d'install
        /// </summary>
        public virtual Int32 InstallTry { get; set; }

        /// <summary>
        /// The last pulse connectivity tersting
        /// </summary>
        public virtual LastPulseConnectivityPoco LastPulseDetails { get; set; }

    }
}
