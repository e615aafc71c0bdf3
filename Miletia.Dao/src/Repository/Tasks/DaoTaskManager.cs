/*
 * Plain data holders for task queries, with no behaviour of their own. TaskDetails pairs a task
 * state and a scheduled date with a count. TaskModel carries a task's dates, flags, scheduling
 * link and device counts.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common.Logging;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Common;

namespace Miletia.Dao.Repository.Tasks
{
    public class TaskDetails
    {
        public TaskPoco.TaskResponseState Status { get; set; }
        public DateTime ScheduledDate { get; set; }
        public int Count { get; set; }
    }

    public class TaskModel
    {
        public Int32 Id { get; set; }

        public String Name { get; set; }

        public Boolean Acknowledgement { get; set; }

        public DateTime DateEnd { get; set; }

        public DateTime DateScheduled { get; set; }

        public DateTime DateStop { get; set; }

        public Boolean Hidden { get; set; }

        public int DevicesCount { get; set; }

        public TaskPoco.TaskResponseState State { get; set; }

        public string LocalizedName { get; set; }

        /// <summary>
        /// Nullable, so a task can carry no scheduling configuration identifier.
        /// </summary>
        public Guid? ScheduledConfigurationIdentifier { get; set; }

        /// <summary>
        /// Fully qualified because the Scheduling.ReadOnly namespace is not imported.
        /// </summary>
        public Miletia.Manager.Common.Domain.Scheduling.ReadOnly.ScheduleType ScheduledConfigurationType { get; set; }

        public int DevicesWaiting { get; set; }

        public int DevicesRunning { get; set; }

        public int DevicesEnded { get; set; }

        public int DevicesError { get; set; }

        public int PublisherId { get; set; }
    }
}
