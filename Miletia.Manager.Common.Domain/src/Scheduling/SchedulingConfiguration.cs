using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Miletia.Common.Enum;
using Miletia.Common.Roles;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Scheduling
{
    /// <summary>
    /// Base schedule; every instance starts enabled.
    /// </summary>
    [DataContract(Name = "scheduledConfiguration"), Serializable]
    [PreferenceAuthorizationTarget(Authorization.ReadWrite)]
    public abstract class SchedulingConfiguration : Entity, IGrantable
    {
        #region Members

        /// <summary>
        /// Starting date
        /// </summary>
        public virtual DateTime StartDate { get; set; }

        /// <summary>
        /// Ending date
        /// </summary>
        public virtual DateTime EndDate { get; set; }

        /// <summary>
        /// Unique guid linking all tasks created by a recurring task
        /// </summary>
        public virtual Guid Identifier { get; set; }

        /// <summary>
        /// Is this scheduling enabled
        /// </summary>
        public virtual bool Enabled { get; set; }

        /// <summary>
        /// When a task is still waiting in a non-terminal status, it will start an other task after this timeout
        /// </summary>
        public virtual int Timeout { get; set; }

        /// <summary>
        /// Timeout unit
        /// </summary>
        public virtual TimeUnit TimeoutUnit { get; set; }

        /// <summary>
        /// Groups granted to access this configuration
        /// </summary>
        public virtual IList<GroupManual> GroupsGranted { get; set; }

        /// <summary>
        /// If set, we try to store the device id to link to the device the scheduled task was based on
        /// </summary>
        public virtual int EntityId { get; set; }

        /// <summary>
        /// If set, we try to store the type of entity the scheduled task creation was based on
        /// </summary>
        public virtual EntityType EntityType { get; set; }

        /// <summary>
        /// The template used for generating new tasks
        /// </summary>
        public virtual TemplatePoco Template { get; set; }

        /// <summary>
        /// The last entity generated
        /// </summary>
        public virtual ScheduledTaskPoco LastEntity { get; set; }

        /// <summary>
        /// The expected timezone
        /// </summary>
        public virtual string Timezone { get; set; }
        #endregion

        #region Constructor

        protected SchedulingConfiguration()
        {
            Enabled = true;
        }

        #endregion
    }
}
