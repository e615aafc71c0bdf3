/*
 * Extends RemoteServicePoco with a client id, an installed flag and a version string for this
 * remote service. It names itself as a known type and carries a ReadWrite preference-authorization
 * target.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Domain.RemoteServices
{
    [DataContract(Name = "teamViewer", Namespace = "domain.remoteServices.manager.miletia"), KnownType(typeof(TeamViewerPoco))]
    [PreferenceAuthorizationTarget(Miletia.Common.Enum.Authorization.ReadWrite)]
    [Serializable]
    public class TeamViewerPoco : RemoteServicePoco
    {
        #region Members

        /// <summary>
        /// Stored as a free string; this class does not check its format.
        /// </summary>
        public virtual string ClientId { get; set; }

        /// <summary>
        /// The remote service teamViewer informations
        /// </summary>
        public virtual bool ServiceInstalled { get; set; }
        public virtual string Version { get; set; }

        #endregion
    }
}
