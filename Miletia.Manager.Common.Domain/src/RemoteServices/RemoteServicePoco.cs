/*
 * Base entity for remote services, holding three shared flags: feature installed, feature
 * available and service running. Its data contract lists RemoteDesktopPoco, SecureShellPoco,
 * TeamViewerPoco and VncPoco as known types. This lets a serializer carry those subclasses
 * wherever this base type is declared.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.RemoteServices
{
    [DataContract(Name = "remoteServices", Namespace = "domain.remoteServices.manager.miletia"), KnownType(typeof(RemoteDesktopPoco)), KnownType(typeof(SecureShellPoco)), KnownType(typeof(TeamViewerPoco)), KnownType(typeof(VncPoco))]
    [Serializable]
    public class RemoteServicePoco : Entity
    { 
        #region Members

        /// <summary>
        /// Feature is installed
        /// </summary>
        public virtual bool FeatureInstalled { get; set; }

        /// <summary>
        /// Feature is available
        /// </summary>
        public virtual bool FeatureAvailable { get; set; }

        /// <summary>
        /// Service is running
        /// </summary>
        public virtual bool ServiceRunning { get; set; }

        #endregion
    }
}
