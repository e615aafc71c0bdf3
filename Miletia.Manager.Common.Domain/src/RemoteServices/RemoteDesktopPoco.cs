/*
 * Extends RemoteServicePoco with remote-desktop settings: an enabled flag, an NLAEnabled flag and
 * a port. The class names itself as a known type and carries a ReadWrite preference-authorization
 * target.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Roles;
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Domain.RemoteServices
{
    [DataContract(Name = "remoteDesktop", Namespace = "domain.remoteServices.manager.miletia"), KnownType(typeof(RemoteDesktopPoco))]
    [PreferenceAuthorizationTarget(Miletia.Common.Enum.Authorization.ReadWrite)]
    [Serializable]
    public class RemoteDesktopPoco : RemoteServicePoco
    {
        #region Members

        /// <summary>
        /// The remote service remote Desktop informations
        /// </summary>
        public virtual bool Enabled { get; set; }
        public virtual bool NLAEnabled { get; set; }
        /// <summary>
        /// Starts at 0 until set; no range is enforced here.
        /// </summary>
        public virtual int Port { get; set; }
        #endregion
    }
}
