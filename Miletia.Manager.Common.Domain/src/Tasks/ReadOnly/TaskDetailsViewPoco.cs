/*
 * Read-only view of one task's state for one agent. Two views are equal when their Agent ids and
 * their Task ids match; the Error, Running, Waiting and Ended flags play no part in equality.
 */
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using System;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Aggregate class to get information on the task state for an agent
    /// </summary>
    public class TaskDetailsViewPoco : IEntity, IEquatable<TaskDetailsViewPoco>
    {
        public virtual AgentEnrolledNetworkViewPoco Agent { get; set; }
        public virtual TaskViewPoco Task { get; set; }
        public virtual bool Error { get; set; }
        public virtual bool Running { get; set; }
        public virtual bool Waiting { get; set; }
        public virtual bool Ended { get; set; }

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

            // An exact type match is required, so through this override an instance of a derived
            // type never equals a TaskDetailsViewPoco.
            if (obj.GetType() != typeof (TaskDetailsViewPoco))
            {
                return false;
            }

            return Equals((TaskDetailsViewPoco) obj);
        }

        public virtual bool Equals(TaskDetailsViewPoco other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // If either side lacks an Agent or a Task, the result is false, even for two such
            // views that are not the same reference.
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

            // Example: views with Agent.Id 3 and Task.Id 8 are equal even if one has Error true
            // and the other Ended true.
            return Equals(other.Agent.Id, Agent.Id)
                   && Equals(other.Task.Id, Task.Id);
        }

        public override int GetHashCode()
        {
            return Agent.GetHashCode()*397 ^ Task.GetHashCode();
        }

        #endregion
    }
}
