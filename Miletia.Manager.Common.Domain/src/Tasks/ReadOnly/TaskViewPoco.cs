using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Read-only view of a task, including its schedule, assignments and commands. Remaining is the
    /// number of agents the task is still on.
    /// </summary>
    public class TaskViewPoco : Entity
    {
        public virtual DateTime DateScheduled { get; set; }
        public virtual DateTime DateEnd { get; set; }
        public virtual DateTime DateStop { get; set; }
        public virtual string Name { get; set; }
        public virtual string LocalizedName { get; set; }
        public virtual TaskPoco.TaskResponseState State { get; set; }
        public virtual bool Acknowledgement { get; set; }
        public virtual bool Hidden { get; set; }

        public virtual TaskScheduledParametersViewPoco Scheduling { get; set; }
        public virtual IList<TaskAssignedViewPoco> TaskAssignedView { get; set; }
        public virtual int Remaining { get; set; }
        public virtual IList<TaskCommandViewPoco> TaskCommandView { get; set; }



        #region #region Publisher properties

        /// <summary>
        ///     Identifier of the publisher that created this task.
        ///     It can be 0 if the app is un-persisted but this case should not
        ///     happend because after a task is published the task is returned
        ///     with its entity id. We lazily don't publish 0 task to the db.
        ///     The int should have been SystemDbId (PersistenceConstant) but it's not available from here.
        /// </summary>
        public virtual int PublisherId { get; set; }

        /// <summary>
        ///     Type of the task that create this publication.
        /// </summary>
        public virtual PublisherType PublisherType { get; set; }

        #endregion
    }
}
