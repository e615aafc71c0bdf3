/*
 * A task that belongs to a recurrence configuration.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    /// Entity for tasks descendants scheduled under a recurrent frequency
    /// </summary>
    [Serializable]
    public class TaskRecurrentPoco : TaskPoco
    {
        #region #region Properties

        public virtual ConfigurationTaskRecurrent Configuration { get; set; }

        #endregion

        #region #region Ctor

        public TaskRecurrentPoco()
        {
        }

        /// <summary>
        /// The implicit base constructor runs first and sets up empty lists. This constructor then
        /// copies the source's name, scheduled date, template and agents, and LoadCommands gives
        /// each copied command a fresh Guid.
        /// </summary>
        public TaskRecurrentPoco(TaskPoco task)
        {
            // A non-empty source list is reused as the same list object, so later changes to it
            // show up in both tasks.
            AssignedAgents = task.AssignedAgents.Count > 0 ? task.AssignedAgents : new List<TaskAssignedPoco>();
            Name = task.Name;
            DateScheduled = task.DateScheduled;
            TemplateSource = task.TemplateSource;
            LoadCommands(task);

        }

        #endregion
    }
}
