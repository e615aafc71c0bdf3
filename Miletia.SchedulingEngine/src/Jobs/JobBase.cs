/*
 * Bridges a scheduling entity to Quartz. Schedule builds a job detail whose data map carries this
 * JobBase instance under "job", builds the trigger from the subclass's CreateTrigger, and
 * registers both through QuartzHelper. When Quartz fires, it creates an InternalJob, which takes
 * the instance back out of the data map and calls its private Execute. Execute raises OnFire with
 * the entity id and type. The job's Quartz identity is the identifier's string form, so a JobKey
 * built from that same string finds or deletes the job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;
using Quartz.Util;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.SchedulingEngine.Jobs
{
    public abstract class JobBase
    {
        #region Internal Job

        private sealed class InternalJob : IJob
        {
            #region Fields

            /// <summary>
            /// Static, so firings of every JobBase job in the process run one at a time, not just
            /// firings of one job.
            /// </summary>
            private static readonly object ExecuteLocker = new object();

            #endregion

            #region Methods

            public Task Execute(IJobExecutionContext context)
            {
                // Exceptions are caught and logged inside the task, so Quartz always sees the
                // returned task complete normally.
                return Task.Factory.StartNew(() =>
                {
                    lock (ExecuteLocker)
                    {
                        try
                        {
                            var dataMap = context.JobDetail.JobDataMap;
                            // The key must match the one stored by CreateJobDetails; a missing or
                            // different entry fails the cast or call, and that failure is only
                            // logged.
                            var job = (JobBase) dataMap.Get("job");
                            job.Execute(context);
                        }
                        catch (Exception e)
                        {
                            var logger = Logger.GetLogger(this);
                            logger.Error(e);
                        }
                    }
                });
            }

            #endregion
        }

        #endregion

        #region Fields

        private readonly IScheduler _scheduler;
        private readonly Guid _identifier;

        private readonly int _entityId;
        private readonly EntityType _entityType;

        #endregion

        #region Constructors

        protected JobBase(IScheduler scheduler, Guid identifier, Int32 entityId, EntityType entityType)
        {
            _scheduler = scheduler;
            _identifier = identifier;
            _entityId = entityId;
            _entityType = entityType;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Subclasses return an unbuilt builder; Schedule calls Build on it.
        /// </summary>
        protected abstract TriggerBuilder CreateTrigger();

        private IJobDetail CreateJobDetails()
        {
            // Stores the live instance, not a copy of its data, so the OnFire handlers attached to
            // it are the ones raised when the job fires.
            var values = new Dictionary<string, object> {{"job", this}};
            var dataMap = new JobDataMap((IDictionary<string, object>)values);

            var job = JobBuilder.Create<InternalJob>()
                .WithIdentity(_identifier.ToString())
                .UsingJobData(dataMap)
                .Build();

            return job;
        }
        
        private void Execute(IJobExecutionContext context)
        {
            // With no handler attached, a firing does nothing.
            OnFire?.Invoke(_entityId, _entityType, context);
        }

        internal DateTime? Schedule()
        {
            DateTime? nextFireTime = null;

            var job = CreateJobDetails();

            var trigger = CreateTrigger()
                .Build();

            if (job != null)
            {
                // DateTime drops the offset, so the result holds the clock time of the returned
                // DateTimeOffset with an unspecified kind.
                nextFireTime = QuartzHelper.ScheduleJob(_scheduler, job, trigger).DateTime;
            }
            else
            {
                var typeName = GetType().Name;
                var logger = Logger.GetLogger(this);
                logger.Error($"Unable to schedule job of type {typeName}");
            }

            return nextFireTime;
        }

        #endregion

        /// <summary>
        /// Raised with the entity id, entity type and Quartz execution context each time the job
        /// fires.
        /// </summary>
        public event Fire OnFire;
    }
}
