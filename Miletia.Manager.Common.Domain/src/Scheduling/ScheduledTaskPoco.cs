/*
 * A task produced by scheduling: it extends TaskPoco with the SchedulingConfiguration behind it
 * and an optional previous response state. Its copy constructors build a new task from an existing
 * TaskPoco or ScheduledTaskPoco.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Scheduling
{
    [DataContract(Name = "scheduledTask"), Serializable]
    public class ScheduledTaskPoco : TaskPoco
    {

        #region Properties

        /// <summary>
        /// Scheduled task configuration
        /// </summary>
        public virtual SchedulingConfiguration Configuration { get; set; }

        /// <summary>
        /// Previous state of the task
        /// </summary>
        public virtual TaskResponseState? PreviousState { get; set; }
        #endregion

        #region Constructor
        public ScheduledTaskPoco()
        {
        }

        public ScheduledTaskPoco(TaskPoco task)
        {
            // Copies the entries into a new list, so later adds or removes on either task's list
            // leave the other alone. A null task or a null AssignedAgents throws here.
            AssignedAgents = task.AssignedAgents.Count > 0 ? new List<TaskAssignedPoco>(task.AssignedAgents) : new List<TaskAssignedPoco>();
            Name = task.Name;
            DateScheduled = task.DateScheduled;
            DateStop = task.DateStop;
            TemplateSource = task.TemplateSource;
            GroupNotification = task.GroupNotification;
            // Commands come from the source task through LoadCommands rather than being copied
            // field by field in this constructor.
            LoadCommands(task);
        }

        /// <summary>
        /// Runs the TaskPoco copy first, then shares the source's Configuration reference.
        /// PreviousState is not copied and stays null.
        /// </summary>
        public ScheduledTaskPoco(ScheduledTaskPoco task) : this((TaskPoco)task)
        {
            Configuration = task.Configuration;
        }
        #endregion
    }
}
