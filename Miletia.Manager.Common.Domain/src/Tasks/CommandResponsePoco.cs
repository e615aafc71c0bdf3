/*
 * Stores one agent's response to one command. It links to the command and the task assignment, and
 * holds start and stop times, the result, the notification response, the response state and the
 * Persisted, Taken, Count and Ack values. BlockingResponse refers to another response of the same
 * type.
 */
using System;
using Miletia.Common.Models;
using Miletia.Common.Notification;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Tasks
{
    [Serializable]
    public class CommandResponsePoco : Entity
    {
        #region #region Properties

        /// <summary>
        /// Gets or sets the command linked to this response.
        /// </summary>
        [NotReportingExportable]
        public virtual CommandPoco Command { get; set; }
        [NotReportingExportable]
        public virtual TaskAssignedPoco TaskAssigned { get; set; }
        public virtual DateTime DateStart { get; set; }
        public virtual DateTime DateStop { get; set; }

        [Obsolete("Too much data saved in database with BLOB")]
        public virtual IModel ResponseValue { get; set; }

        public virtual CommandResponseResult Result { get; set; }

        /// <summary>
        /// Gets or sets the notification response of the command.
        /// </summary>
        public virtual NotificationResponse NotificationResponse { get; set; }
        /// <summary>
        /// ResponseStateExtensions sorts this value into not taken, final and error states.
        /// </summary>
        public virtual ResponseState ResponseState { get; set; }
        [NotReportingExportable]
        public virtual CommandResponsePoco BlockingResponse { get; set; }
        public virtual bool Persisted { get; set; }
        public virtual bool Taken { get; set; }
        public virtual int Count { get; set; }
        public virtual bool Ack { get; set; }

        #endregion

        #region #region Ctor

        /// <summary>
        /// Sets nothing, so Command, TaskAssigned, Result and BlockingResponse start null and every
        /// flag starts false.
        /// </summary>
        public CommandResponsePoco()
        {
        }

        #endregion
    }
}
