using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Identity.ReadOnly
{
    /// <summary>
    /// Read-only view of one enrollment record. Failure, Unenrolled and Removed are separate flags,
    /// so more than one can be true at once.
    /// </summary>
    public class AgentEnrollmentViewPoco : Entity
    {
        /// <summary>
        ///     Gets or sets the tag an Agent may be marked with.
        /// </summary>
        public virtual AgentTagsPoco Tag { get; set; }

        /// <summary>
        ///     Gets or sets the DateTime the Agent's tag was first viewed in Fleet view.
        /// </summary>
        public virtual DateTime FirstViewDateTime { get; set; }

        /// <summary>
        ///     Gets or sets the last DateTime the Agent's tag was reset.
        /// </summary>
        public virtual DateTime LastViewDateTime { get; set; }

        /// <summary>
        ///     Gets or sets the ManAgent guid.
        /// </summary>
        public virtual Guid AgentIdentifier { get; set; }

        /// <summary>
        ///     Gets or sets the guid generated at computer enrollment to validate further communications.
        /// </summary>
        public virtual Guid SecurityIdentifier { get; set; }

        /// <summary>
        ///     Gets or sets the Agent computer.
        /// </summary>
        public virtual ComputerIdentityPoco Computer { get; set; }

        /// <summary>
        ///     Gets or sets the version of the agent.
        /// </summary>
        public virtual string AgentVersion { get; set; }

        /// <summary>
        ///     Gets or sets the hostname of the computer where the Agent is server resident.
        /// </summary>
        public virtual string Hostname { get; set; }

        /// <summary>
        ///     Gets or sets the Agent computer IP address.
        /// </summary>
        public virtual string IpAddress { get; set; }

        /// <summary>
        ///     Gets or sets the Agent computer MAC address.
        /// </summary>
        public virtual string MacAddress { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether that Agent computer has failed an enrollment attempt.
        /// </summary>
        public virtual bool Failure { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether that Agent computer has been unenrolled.
        /// </summary>
        public virtual bool Unenrolled { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether that Agent computer has been removed.
        /// </summary>
        public virtual bool Removed { get; set; }
    }
}
