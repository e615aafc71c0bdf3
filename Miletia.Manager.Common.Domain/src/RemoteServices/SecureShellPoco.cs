/*
 * Extends RemoteServicePoco with a port, an installed flag and a version string for SSH. Unlike
 * the other listed subclasses, it has no preference-authorization attribute.
 */
using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.RemoteServices
{
    [DataContract(Name = "secureShell", Namespace = "domain.remoteServices.manager.miletia"), KnownType(typeof(SecureShellPoco))]
    [Serializable]
    public class SecureShellPoco : RemoteServicePoco
    {
        #region Members

        public virtual int Port { get; set; }

        /// <summary>
        /// The (obsolete) remote service ssh informations
        /// </summary>
        public virtual bool ServiceInstalled { get; set; }
        public virtual string Version { get; set; }

        #endregion
    }
}
