using System;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.RemoteServices.ReadOnly
{
    /// <summary>
    /// Status row; AgentEnrolledViewPoco must remain a known type.
    /// </summary>
    [DataContract(Name = "remoteServiceUpdateStatus", Namespace = "domain.remoteservices.manager.miletia")]
    [KnownType(typeof(AgentEnrolledViewPoco))]
    [Serializable]
    public class RemoteServiceUpdateStatusPoco : Entity
    {
        /// <summary>
        /// Agent's remote service (vnc) installer version
        /// </summary>
        public virtual String Version { get; set; }

        /// <summary>
        /// Flag agent vnc embedded or not
        /// </summary>
        public virtual Boolean ServiceEmbedded { get; set; }
        
        /// <summary>
        /// Feature Kvnc installed
        /// </summary>
        public virtual Boolean FeatureInstalled { get; set; }

        /// <summary>
        /// The agent
        /// </summary>
        public virtual AgentEnrolledViewPoco Agent { get; set; }
        public virtual String Type { get; set; }
    }
}
