using System;
using System.Collections.Generic;
using Quartz;
using Miletia.Dao;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.SchedulingEngine.Configuration;
using Miletia.SchedulingEngine.Jobs;

namespace Miletia.SchedulingEngine.Context
{
    /// <summary>
    /// A DAO context that turns stored scheduling configurations into Quartz jobs.
    /// </summary>
    internal class SchedulingContext : DaoContext
    {
        protected IScheduler Scheduler { get; }

        internal SchedulingContext(IScheduler scheduler, DaoTransaction transaction, string name)
            : base(null, transaction)
        {
            Scheduler = scheduler;
            Name = name;
        }

        internal IList<SchedulingConfiguration> GetActiveConfigurations()
        {
            return Create<DaoSchedulingConfiguration>().GetEnabledNotExpired();
        }

        /// <summary>
        /// The job of a configuration, firing through JobHandlers; null for an unknown kind.
        /// </summary>
        internal JobBase CreateJob(SchedulingConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            var timezone = Common.Utils.TimeZoneInfoUtils.FindTimezone(configuration.Timezone);
            DateTime? endDate = configuration.EndDate == DateTime.MinValue
                ? (DateTime?) null
                : DateTime.SpecifyKind(configuration.EndDate, DateTimeKind.Utc);
            var startDate = DateTime.SpecifyKind(configuration.StartDate, DateTimeKind.Utc);
            JobBase job = null;

            var cron = configuration as SchedulingCronConfiguration;
            if (cron != null)
            {
                string expression;
                if (!CronConfiguration.IsValidExpression(cron.CronExpression, out expression))
                {
                    throw new InvalidOperationException($"Invalid cron expression '{cron.CronExpression}' in configuration {cron.Identifier}");
                }

                job = new CronJob(Scheduler, new CronJobConfiguration
                {
                    CronExpression = expression,
                    StartDate = startDate,
                    EndDate = endDate,
                    Timezone = timezone
                }, configuration.Identifier, configuration.EntityId, configuration.EntityType);
            }

            var interval = configuration as SchedulingIntervalConfiguration;
            if (interval != null)
            {
                job = new IntervalJob(Scheduler, new IntervalJobConfiguration
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    Interval = interval.Interval,
                    IntervalUnit = IntervalConfiguration.ToIntervalUnit(interval.IntervalUnit),
                    Timezone = timezone
                }, configuration.Identifier, configuration.EntityId, configuration.EntityType);
            }

            if (job != null)
            {
                job.OnFire += JobHandlers.JobFired;
            }

            return job;
        }
    }
}
