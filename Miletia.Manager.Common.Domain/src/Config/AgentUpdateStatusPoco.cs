namespace Miletia.Manager.Common.Domain.Config
{
    using System;

    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;

    /// <summary>
    /// This POCO is used to store informations about the device updating status in Database
    /// </summary>
    [Serializable]
    public class AgentUpdateStatusPoco : Entity
    {
        /// <summary>
        /// These three fields track one update attempt per agent: failures so far, whether updates
        /// are blocked, and whether one is running.
        /// </summary>
        public virtual int FailureCount { get; set; }
        public virtual bool FailureBlock { get; set; }
        public virtual bool Processing { get; set; }

        /// <summary>
        /// date of the last action on the device in the updating
        /// </summary>
        public virtual DateTime LastUpdateTime { get; set; }

        /// <summary>
        /// The agent is referenced through its read-only view.
        /// </summary>
        public virtual AgentEnrolledViewPoco Agent { get; set; }

        /// <summary>
        /// agent update version currently processing
        /// </summary>
        public virtual string AgentUpdateVersion { get; set; }

        /// <summary>
        /// manifest version expected in hello
        /// </summary>
        public virtual string ExpectedVersionAtHello { get; set; }
    }
}
