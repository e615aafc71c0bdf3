/*
 * Read-only projection of a command response together with views of its task, agent and command;
 * it repeats the state fields of CommandResponsePoco.
 */
using System;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Aggregate class to get information on a command response
    /// </summary>
    public class CommandResponseViewPoco : Entity
    {
        #region #region Properties

        public virtual DateTime DateStart { get; set; }
        public virtual DateTime DateStop { get; set; }
        public virtual ResponseState ResponseState { get; set; }
        public virtual bool Persisted { get; set; }
        public virtual bool Taken { get; set; }
        public virtual int Count { get; set; }
        public virtual bool Ack { get; set; }
        /// <summary>
        /// Agent_Id and Task_Id are plain integer keys kept next to the Agent and Task references.
        /// </summary>
        public virtual int Agent_Id { get; set; }
        public virtual int Task_Id { get; set; }
        public virtual TaskViewPoco Task { get; set; }
        public virtual AgentEnrolledNetworkViewPoco Agent { get; set; }

        [Obsolete("Too much data saved in database with BLOB")]
        public virtual IModel ResponseValue { get; set; }

        public virtual CommandResponseResult Result { get; set; }
        /// <summary>
        /// Command is the lighter TaskCommandViewPoco, holding only the command type name and the
        /// binary command.
        /// </summary>
        public virtual TaskCommandViewPoco Command { get; set; }

        #endregion
    }
}
