using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using System;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Aggregate class to get information on tasks assigned to agents
    /// </summary>
    public class TaskAssignedViewPoco : IEntity, IEquatable<TaskAssignedViewPoco>
    {
        // This is important to keep in order to make the Poco opaque when semantics dependant on an interface is used.
        public virtual AgentEnrolledViewPoco Agent { get; set; }

        // This is important to keep in order to make the Poco opaque when semantics dependant on an interface is used.
        public virtual TaskViewPoco Task { get; set; }

        public virtual bool Error { get; set; }
        public virtual bool Running { get; set; }
        public virtual bool Waiting { get; set; }
        public virtual bool Ended { get; set; }
        /// <summary>
        /// Task_Id and Agent_Id hold the keys without loading Task or Agent; Equals still needs
        /// both loaded.
        /// </summary>
        public virtual int Task_Id { get; set; }
        public virtual int Agent_Id { get; set; }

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

            // Exact type match is needed, so a subclass is never equal to this type.
            if (obj.GetType() != typeof(TaskAssignedViewPoco))
            {
                return false;
            }

            return Equals((TaskAssignedViewPoco)obj);
        }

        public virtual bool Equals(TaskAssignedViewPoco other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Missing Agent or Task on either side gives false, so two half-loaded views are never
            // equal.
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

            // Compares only the agent and task Ids; the flags and stored keys are ignored.
            return Equals(other.Agent.Id, Agent.Id)
                   && Equals(other.Task.Id, Task.Id);
        }

        public override int GetHashCode()
        {
            // Throws when Agent or Task is null. It uses object hashes rather than the Ids that
            // Equals compares.
            return Agent.GetHashCode() * 397 ^ Task.GetHashCode();
        }

        #endregion
    }
}
