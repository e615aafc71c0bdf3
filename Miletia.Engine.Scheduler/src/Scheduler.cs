using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Quartz;
using Quartz.Impl;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Engine.Scheduler
{
    /// <summary>
    ///     Represents a scheduler
    /// </summary>
    public class Scheduler
    {
        /// <summary>
        ///     The instance name
        /// </summary>
        private const string INSTANCE_NAME = "MileTia_Scheduler";

        /// <summary>
        ///     Configuration for this instance
        /// </summary>
        private static readonly NameValueCollection SchedulerConfiguration = new NameValueCollection
                                                                             {
                                                                                 { "quartz.scheduler.instanceName", INSTANCE_NAME },
                                                                                 { "quartz.threadPool.threadCount", "1" }
                                                                             };

        /// <summary>
        ///     Reference to the scheduler
        /// </summary>
        private readonly StdSchedulerFactory _factory;

        /// <summary>
        ///     The scheduler instance
        /// </summary>
        private IScheduler _scheduler;

        /// <summary>
        ///     Private constructor
        /// </summary>
        private Scheduler()
        {
            // The factory is built once; the Quartz scheduler itself is created later, in
            // StartScheduler.
            Logger.GetLogger(this).Info($"#=> Instantiate the scheduler with name « {INSTANCE_NAME} »");

            _factory = new StdSchedulerFactory(SchedulerConfiguration);
        }

        /// <summary>
        ///     Singleton instance. The singleton private variable
        /// </summary>
        private static Scheduler _schedulerInstance;

        /// <summary>
        ///     Gets the scheduler instance
        /// </summary>
        private static Scheduler Instance => LazyInitializer.EnsureInitialized(ref _schedulerInstance, () => new Scheduler());

        /// <summary>
        ///     Starts the scheduler
        /// </summary>
        public static void Start() => Instance.StartScheduler();

        /// <summary>
        ///     Starts the scheduler
        /// </summary>
        private void StartScheduler()
        {
            Logger.GetLogger(this).Debug($"#=> Starts the scheduler « {INSTANCE_NAME} »");

            // A scheduler that has been shut down cannot be started again, so a new one is fetched
            // from the factory.
            if ((_scheduler == null) || _scheduler.IsShutdown)
            {
                _scheduler = _factory.GetScheduler().GetAwaiter().GetResult();
            }

            _scheduler.Start().GetAwaiter().GetResult();

            Logger.GetLogger(this).Info($"#=> The scheduler « {INSTANCE_NAME} » has been started");
        }

        /// <summary>
        ///     Indicates if the given <see cref="Job" /> exists within the scheduler
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object</param>
        /// <returns><c>true</c> if the given <see cref="Job" /> exists, <c>false</c> otherwise</returns>
        private bool JobExists(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // When the scheduler has not been started the result is false rather than an
            // exception.
            return _scheduler?.GetJobDetail(job.Detail.Key).GetAwaiter().GetResult() != null;
        }

        /// <summary>
        ///     Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The CRON trigger</param>
        public static void Schedule<T>(T job, string trigger)
            where T : Job
            => Instance.Schedule(job, trigger);

        /// <summary>
        ///     Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The CRON trigger</param>
        private void Schedule(Job job, string trigger)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // The trigger is built and checked first, so an invalid expression throws before
            // anything is logged or scheduled.
            var job_trigger = CreateTrigger(trigger);

            Logger.GetLogger(this).Debug("#=> Schedules the job « " + job.Name + " » using the CRON trigger: " + trigger);

            // Every schedule method needs Start to have been called first, because _scheduler is
            // null until then.
            _scheduler.ScheduleJob(job.Detail, job_trigger).GetAwaiter().GetResult();

            Logger.GetLogger(this).Info("#=> The job « " + job.Name + " » has been scheduled using the CRON trigger: " + trigger);
        }

        /// <summary>
        ///     Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="runTime">The <see cref="DateTime" /> value</param>
        public static void Schedule<T>(T job, DateTime runTime)
            where T : Job
            => Instance.Schedule(job, runTime);

        /// <summary>
        ///     Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="runTime">The <see cref="DateTime" /> value</param>
        private void Schedule(Job job, DateTime runTime)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // A run time that is not in the future is rejected inside CreateTrigger.
            var job_trigger = CreateTrigger(runTime);

            Logger.GetLogger(this).Debug($"#=> Schedules the job « {job.Name} » for running at: {job_trigger.StartTimeUtc.LocalDateTime:G}");

            _scheduler.ScheduleJob(job.Detail, job_trigger).GetAwaiter().GetResult();

            Logger.GetLogger(this).Info($"#=> The job « {job.Name} » has been scheduled for running at: {job_trigger.StartTimeUtc.LocalDateTime:G}");
        }

        /// <summary>
        ///     Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The interval trigger</param>
        public static void Schedule<T>(T job, IntervalTrigger trigger)
            where T : Job
            => Instance.Schedule(job, trigger);

        /// <summary>
        ///     Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The interval trigger</param>
        private void Schedule(Job job, IntervalTrigger trigger)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            var job_trigger = CreateTrigger(trigger);

            Logger.GetLogger(this).Debug($"#=> Schedules the job « {job.Name} » using the interval trigger: {trigger}");

            _scheduler.ScheduleJob(job.Detail, job_trigger).GetAwaiter().GetResult();

            Logger.GetLogger(this).Info($"#=> The job « {job.Name} » has been scheduled using the interval trigger: {trigger}");
        }

        /// <summary>
        ///     Creates a new CRON trigger
        /// </summary>
        /// <param name="trigger">The trigger</param>
        /// <returns>The newly created CRON trigger</returns>
        private ITrigger CreateTrigger(string trigger)
        {
            // Null, empty and blank text are all reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(trigger))
            {
                throw new ArgumentNullException(nameof(trigger));
            }

            if (!CronExpression.IsValidExpression(trigger))
            {
                throw new ArgumentException("Invalid CRON expression", nameof(trigger));
            }

            return TriggerBuilder.Create()
                                 .WithCronSchedule(trigger)
                                 .Build();
        }

        /// <summary>
        ///     Creates a new interval trigger
        /// </summary>
        /// <param name="trigger">The trigger</param>
        /// <returns>The newly created interval trigger</returns>
        private ITrigger CreateTrigger(IntervalTrigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }

            // Exactly one second is rejected as well; the shortest allowed interval is anything
            // above one second.
            if (trigger.IntervalTime <= TimeSpan.FromSeconds(1))
            {
                throw new SchedulerException("Unable to create a trigger with an interval lower than one second");
            }

            // Create builder to create trigger
            var builder = TriggerBuilder.Create();
            // A start time of Unspecified kind is converted to DateTimeOffset as local time, even
            // though StartTime is meant to be UTC.
            builder = (trigger.StartTime != null) ? builder.StartAt(trigger.StartTime.Value) : builder.StartNow();
            builder = builder.WithSimpleSchedule(x =>
                                                 {
                                                     x.WithInterval(trigger.IntervalTime).RepeatForever();
                                                 });
            // With no end time the trigger repeats until it is removed.
            builder = (trigger.EndTime != null) ? builder.EndAt(trigger.EndTime.Value) : builder; // Optional

            // Create a new simple trigger
            return builder.Build();
        }

        /// <summary>
        ///     Creates a new simple trigger that occurs only one time
        /// </summary>
        /// <param name="runTime">The time to run</param>
        /// <returns>The newly created simple trigger</returns>
        private ITrigger CreateTrigger(DateTime runTime)
        {
            // Adjust time
            switch (runTime.Kind)
            {
                // A time of Unspecified kind is taken as local, so 08:00 Unspecified becomes 08:00
                // local.
                case DateTimeKind.Unspecified:
                    runTime = DateTime.SpecifyKind(runTime, DateTimeKind.Local);
                    break;
                case DateTimeKind.Utc:
                    runTime = runTime.ToLocalTime();
                    break;
            }

            // Check time
            if (runTime <= DateTime.Now)
            {
                throw new SchedulerException("Unable to create a trigger before now");
            }

            // Create a new simple trigger
            return TriggerBuilder.Create()
                                 .StartAt(runTime)
                                 .WithSimpleSchedule(x =>
                                                     {
                                                         // Without a repeat count the simple schedule fires
                                                         // only once, so this interval is never used.
                                                         x.WithInterval(TimeSpan.FromSeconds(10));
                                                     })
                                 .Build();
        }

        /// <summary>
        ///     Stops the scheduler
        /// </summary>
        /// <param name="waitForJobsToComplete">
        ///     A value indicating whether or not the shutdown method should block and wait for jobs
        ///     to complete
        /// </param>
        public static void Stop(bool waitForJobsToComplete = false)
            => Instance.StopScheduler(waitForJobsToComplete);

        /// <summary>
        ///     Stops the scheduler
        /// </summary>
        /// <param name="waitForJobsToComplete">
        ///     A value indicating whether or not the shutdown method should block and wait for jobs
        ///     to complete
        /// </param>
        private void StopScheduler(bool waitForJobsToComplete)
        {
            Logger.GetLogger(this).Debug($"#=> Stops the scheduler « {INSTANCE_NAME} »");

            // This throws NullReferenceException if Start has never been called.
            _scheduler.Shutdown(waitForJobsToComplete).GetAwaiter().GetResult();

            Logger.GetLogger(this).Info($"#=> The scheduler « {INSTANCE_NAME} » has been stopped");
        }

        /// <summary>
        ///     Deletes a given job
        /// </summary>
        /// <param name="job">The job to delete</param>
        /// <returns><c>true</c> if the job has been deleted, <c>false</c> if it did not exist</returns>
        public static bool Delete<T>(T job)
            where T : Job
            => Instance.Delete(job);

        /// <summary>
        ///     Deletes a given job
        /// </summary>
        /// <param name="job">The job to delete</param>
        private bool Delete(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // Verify if the job exists
            if (!JobExists(job))
            {
                // Deleting a job that does not exist does nothing.
                return false;
            }

            Logger.GetLogger(this).Debug("#=> Deletes the job « " + job.Name + " »");

            // Delete job
            if (!_scheduler.DeleteJob(job.Detail.Key).GetAwaiter().GetResult())
            {
                throw new SchedulerException("Unable to delete the job « " + job.Name + " »");
            }

            Logger.GetLogger(this).Info("#=> The job « " + job.Name + " » has been deleted");
            return true;
        }

        /// <summary>
        ///     Re-Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The interval trigger</param>
        public static void Reschedule<T>(T job, IntervalTrigger trigger)
            where T : Job
            => Instance.Reschedule(job, trigger);

        /// <summary>
        ///     Re-Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The interval trigger</param>
        private void Reschedule(Job job, IntervalTrigger trigger)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            var job_trigger = CreateTrigger(trigger);

            Logger.GetLogger(this).Debug($"#=> Reschedules the job « {job.Name} » using the interval trigger: {trigger}");

            this.Reschedule(job, job_trigger);

            Logger.GetLogger(this).Info($"#=> The job « {job.Name} » has been rescheduled using the interval trigger: {trigger}");
        }

        /// <summary>
        ///     Re-Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The CRON trigger</param>
        public static void Reschedule<T>(T job, string trigger)
            where T : Job
            => Instance.Reschedule(job, trigger);

        /// <summary>
        ///     Re-Schedules a <see cref="Job" /> object name
        /// </summary>
        /// <param name="job">The <see cref="Job" /> object to schedule</param>
        /// <param name="trigger">The CRON trigger</param>
        private void Reschedule(Job job, string trigger)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            var job_trigger = CreateTrigger(trigger);

            Logger.GetLogger(this).Debug("#=> Reschedules the job « " + job.Name + " » using the CRON trigger: " + trigger);

            this.Reschedule(job, job_trigger);

            Logger.GetLogger(this).Info("#=> The job « " + job.Name + " » has been rescheduled using the CRON trigger: " + trigger);
        }

        /// <summary>
        ///     Re-Schedules the given job with the given trigger
        /// </summary>
        /// <param name="job">The job to re-schedule</param>
        /// <param name="trigger">The job trigger</param>
        private void Reschedule(Job job, ITrigger trigger)
        {
            // Get the current trigger of the job
            var detail = _scheduler.GetTriggersOfJob(job.Detail.Key).GetAwaiter().GetResult().SingleOrDefault();
            // SingleOrDefault throws when the job has more than one trigger; a job with no trigger
            // gets the SchedulerException below.
            if (detail == null)
            {
                throw new SchedulerException("Unable to reschedule the job « " + job.Name + " »: no trigger found");
            }

            // Replace trigger
            _scheduler.RescheduleJob(detail.Key, trigger).GetAwaiter().GetResult();
        }

        /// <summary>
        ///     Triggers a given job (one shot)
        /// </summary>
        /// <param name="job">The job to trigger</param>
        public static void Trigger<T>(T job)
            where T : Job
            => Instance.Trigger(job);

        /// <summary>
        ///     Triggers a given job (one shot)
        /// </summary>
        /// <param name="job">The job to trigger</param>
        private void Trigger(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            Logger.GetLogger(this).Debug("#=> Triggers the job « " + job.Name + " »");

            // An unknown job is added with a single immediate trigger and removed again after it
            // runs; an existing job is simply fired once more.
            if (!JobExists(job))
            {
                Logger.GetLogger(this).Info("#=> The job « " + job.Name + " » was not found, triggers it once");

                // Create the trigger
                var trigger = TriggerBuilder.Create()
                                            .StartNow()
                                            .Build();

                // Set trigger
                _scheduler.ScheduleJob(job.Detail, trigger).GetAwaiter().GetResult();

                // Set actions once completed; the handler removes itself, so it acts on this run only
                JobCompleteHandler onComplete = null;
                onComplete = (offset) =>
                                  {
                                      job.OnComplete -= onComplete;
                                      try
                                      {
                                          this.Delete(job);
                                      }
                                      catch (Exception ex)
                                      {
                                          // Errors from Delete are logged rather than thrown,
                                          // because the handler runs on the job's worker thread.
                                          Logger.GetLogger(this).Error(ex);
                                      }
                                  };
                job.OnComplete += onComplete;
            }
            else
            {
                Logger.GetLogger(this).Info("#=> The job « " + job.Name + " » was found, triggers it now");

                // Run job
                _scheduler.TriggerJob(job.Detail.Key).GetAwaiter().GetResult();
            }

            Logger.GetLogger(this).Info("#=> The job « " + job.Name + " » has been triggered");
        }

        /// <summary>
        ///     Stops a given job
        /// </summary>
        /// <param name="job">The job to stop</param>
        /// <returns><c>true</c> if a running instance of the job has been interrupted</returns>
        public static bool Stop<T>(T job)
            where T : Job
            => Instance.Stop(job);

        /// <summary>
        ///     Stops a given job
        /// </summary>
        /// <param name="job">The job to stop</param>
        private bool Stop(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // Verify if the job exists
            if (!JobExists(job))
            {
                // Stopping a job that does not exist does nothing; a job that exists but is not
                // running is not affected.
                return false;
            }

            Logger.GetLogger(this).Info("#=> Stops the job « " + job.Name + " »");

            // Interrupt job
            var deleted = _scheduler.Interrupt(job.Detail.Key).GetAwaiter().GetResult();

            Logger.GetLogger(this).Info($"#=> The job « {job.Name} » has been stopped: {deleted}");
            return deleted;
        }
    }
}
