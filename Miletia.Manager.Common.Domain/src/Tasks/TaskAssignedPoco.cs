/*
 * Links one agent to one task and tracks whether that assignment is waiting, running or in error.
 * A new assignment starts with Waiting true and the other two flags false. Two assignments are
 * equal when their agents' ids and their tasks' ids match, whatever their flags, so a list's
 * Contains or Remove finds an assignment by its agent and task pair.
 */
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    /// Entity mapping between tasks and agents
    /// </summary>
    [Serializable]
    public class TaskAssignedPoco : Entity, IEquatable<TaskAssignedPoco>
    {
        #region #region Ctor

        /// <summary>
        /// Protected, so outside code has to go through the public constructor, which chains here
        /// to get Waiting set.
        /// </summary>
        protected TaskAssignedPoco()
        {
            Waiting = true;
        }

        public TaskAssignedPoco(AgentPoco agent, TaskPoco task) : this()
        {
            Agent = agent;
            Task = task;
        }

        #endregion

        #region #region Properties

        public virtual bool Waiting { get; set; }
        public virtual bool Running { get; set; }
        public virtual bool Error { get; set; }
        public virtual AgentPoco Agent { get; set; }
        public virtual TaskPoco Task { get; set; }

        #endregion

        #region #region Equals

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact type, so a subclass instance never equals a TaskAssignedPoco
            // through this override.
            if (obj.GetType() != typeof(TaskAssignedPoco))
            {
                return false;
            }

            return Equals((TaskAssignedPoco)obj);
        }

        public virtual bool Equals(TaskAssignedPoco other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // A missing Agent or Task on either side gives false, so two distinct assignments that
            // are not yet linked never match each other.
            if (other.Agent == null
                || other.Task == null)
            {
                return false;
            }

            if (Agent == null
                || Task == null)
            {
                return false;
            }

            return Equals(other.Agent.Id, Agent.Id)
                   && Equals(other.Task.Id, Task.Id);
        }

        public override int GetHashCode()
        {
            return Agent.GetHashCode() * 397 ^ Task.GetHashCode();
        }

        #endregion
    }
}
