/*
 * Extends RemoteServicePoco with install details for this remote service: an installed flag, a
 * version string and an install-attempt count. The data contract names the class itself as a known
 * type, and the class carries a ReadWrite preference-authorization target.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Domain.RemoteServices
{
    [DataContract(Name = "proViewer", Namespace = "domain.remoteServices.manager.miletia"), KnownType(typeof(ProViewerPoco))]
    [PreferenceAuthorizationTarget(Miletia.Common.Enum.Authorization.ReadWrite)]
    [Serializable]
    public class ProViewerPoco : RemoteServicePoco
    {
        #region Members

        /// <summary>
        /// The remote service VNC informations
        /// </summary>
        public virtual bool ServiceInstalled { get; set; }
        public virtual string Version { get; set; }
        /// <summary>
        /// Plain integer that starts at 0; this class never changes it.
        /// </summary>
        public virtual int InstallTries { get; set; }
        #endregion
    }
}
