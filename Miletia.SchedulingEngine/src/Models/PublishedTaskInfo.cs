/*
 * Carries the settings of a task to publish: the task itself, its cron or interval schedule with
 * the publisher's time zone, an expiration given as a count plus a TimeUnit, start and stop dates,
 * targets, notification and wake-up options, and the agents and group ids it applies to.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.SchedulingEngine.Models
{
    public class PublishedTaskInfo
    {
        public TaskPoco Task { get; set; }

        public string TaskName { get; set; }

        public PublishedTaskType TaskType { get; set; }

        public string CronExpression { get; set; }

        public string PublisherTimezone { get; set; }

        public int TaskInterval { get; set; }

        public TimeUnit TaskIntervalUnit { get; set; }

        /// <summary>
        /// A count in TaskExpirationUnit; this count-plus-unit pair has the same shape that
        /// ScheduleUtils.GetStopDate turns into a date.
        /// </summary>
        public int TaskExpiration { get; set; }

        public TimeUnit TaskExpirationUnit { get; set; }

        public bool DelayedPublish { get; set; }

        public DateTime? TaskStartDate { get; set; }

        public DateTime TaskStopDate { get; set; }

        public PublishedTaskTargetsType TaskTargetsType { get; set; }

        public string Targets { get; set; }

        public bool TaskOptionNotify { get; set; }

        public bool TaskOptionWakeUp { get; set; }

        public string TaskNotifyEmailGroups { get; set; }

        public bool AddPersistantModeEndCommand { get; set; }

        public IList<AgentPoco> Agents { get; set; }

        public Int32[] GroupIds { get; set; }

        public Guid Configuration { get; set; }
    }
}
