/*
 * Extends RemoteServicePoco with a port, an installed flag and a version string. It also keeps two
 * members marked Obsolete, which still store values.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Domain.RemoteServices
{
    [DataContract(Name = "vnc", Namespace = "domain.remoteServices.manager.miletia"), KnownType(typeof(VncPoco))]
    [PreferenceAuthorizationTarget(Miletia.Common.Enum.Authorization.ReadWrite)]
    [Serializable]
    public class VncPoco : RemoteServicePoco
    {
        #region Members

        public virtual int Port { get; set; }

        /// <summary>
        /// The remote service VNC informations
        /// </summary>
        public virtual bool ServiceInstalled { get; set; }
        public virtual string Version { get; set; }
        /// <summary>
        /// The Obsolete attribute flags any use of this member, but the property still holds
        /// whatever is assigned.
        /// </summary>
        [Obsolete("Embedded service is now used through ProViewerInfo class")]
        public virtual bool ServiceEmbedded { get; set; }
        [Obsolete("Install try is now used through ProViewerInfo class")]
        public virtual int InstallTry { get; set; }
        #endregion
    }
}
