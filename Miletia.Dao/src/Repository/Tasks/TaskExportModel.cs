/*
 * Holds one task's schedule dates, publication type, plain and localized names, device counts and
 * overall response state as settable properties, with no logic or validation of its own.
 */
namespace Miletia.Dao.Repository.Tasks
{
    using System;

    using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;
    using Miletia.Manager.Common.Domain.Tasks;

    public class TaskExportModel
    {
        #region Public Properties
        public int Id { get; set; }
        public DateTime DateScheduled { get; set; }
        public DateTime DateStop { get; set; }
        public ScheduleType Publication { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }
        public int DevicesCount { get; set; }
        public TaskPoco.TaskResponseState State { get; set; }
        /// <summary>
        /// Per-state device counts; nothing here ties their sum to DevicesCount.
        /// </summary>
        public int Running { get; set; }
        public int Ended { get; set; }
        public int Remaining { get; set; }
        public int Error { get; set; }
        public bool Acknowledged { get; set; }
        #endregion
    }
}
