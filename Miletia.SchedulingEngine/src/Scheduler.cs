/*
 * Process-wide singleton that owns the Quartz scheduler and runs as a DAO extension. Start creates
 * and starts the Quartz scheduler, schedules a job for each active scheduling configuration, then
 * queues one-off TaskJobs that mark tasks obsolete or published at their stop or scheduled dates.
 * Afterwards callers can start, stop or schedule single configurations. Stopping finds the Quartz
 * job by the configuration identifier's string, which is the key JobBase gives its job. Every
 * method other than Start uses _scheduler, which stays null until Start has run.
 */
using System;
using System.Threading;
using Quartz;
using Quartz.Impl;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Utils;
using Miletia.SchedulingEngine.Context;
using Miletia.SchedulingEngine.Jobs;

namespace Miletia.SchedulingEngine
{
    public sealed class Scheduler : IDaoExtension, IEngine
    {
        #region Constants

        private const string DAO_EXTENSION_NAME = "Scheduler";

        #endregion

        #region Fields

        private static Scheduler _instance;

        private readonly DaoFactory _daoFactory;
        private readonly ILogger _logger;

        private IScheduler _scheduler;

        #endregion

        internal static Scheduler GetInstance()
        {
            try
            {
                // EnsureInitialized publishes a single instance even when threads race; the
                // factory may run more than once, but only one result is stored and returned.
                return LazyInitializer.EnsureInitialized(ref _instance, () => new Scheduler());
            }
            catch (Exception te)
            {
                var logger = Logger.GetLogger(DAO_EXTENSION_NAME);
                logger.Error("An error occurs while initializing scheduler", te);
                // Any construction failure reaches callers as a TypeInitializationException named
                // after the extension, with the original as inner exception.
                throw new TypeInitializationException(DAO_EXTENSION_NAME, te);
            }
        }

        /// <summary>
        /// Creates the instance.
        /// </summary>
        /// <exception cref="System.TypeInitializationException">The class initializer throws an exception.</exception>
        public static Scheduler CreateInstance()
        {
            // Returns the same shared instance on every call.
            return GetInstance();
        }

        private Scheduler()
        {
            _logger = Logger.GetLogger(this, DAO_EXTENSION_NAME);
            _daoFactory = new DaoFactory();
        }

        #region Properties

        /// <summary>
        /// Gets the name of the logger.
        /// </summary>
        /// <value>The name of the logger.</value>
        public string LoggerName
        {
            get { return _logger.Name; }
        }

        #endregion

        #region Methods

        string IDaoExtension.Name
        {
            get { return DAO_EXTENSION_NAME; }
        }

        bool IDaoExtension.RunSynchronously
        {
            get { return false; }
        }

        void IDaoExtension.Start()
        {
            Start();
        }

        private void Start()
        {
            // Order matters: the Quartz scheduler must exist before any configuration or TaskJob
            // is registered on it.
            InitializeScheduler();

            StartActiveConfigurations();

            SetTasksToObsolete();

            SetTasksToPublished();
        }

        private void InitializeScheduler()
        {
            // Because the instance is a singleton, this also makes a second Start in the same
            // process throw.
            if (_scheduler != null)
            {
                throw new InvalidOperationException("The scheduler is already initialized.");
            }

            // First we must get a reference to a scheduler
            ISchedulerFactory sf = new StdSchedulerFactory();

            var task = sf.GetScheduler();

            try
            {
                // Waiting on the task wraps failures in AggregateException; the catch rethrows the
                // inner exception so callers see its original type.
                task.Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException ?? ae;
            }

            var scheduler = task.Result;
            var startTask = scheduler.Start();

            try
            {
                startTask.Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException ?? ae;
            }

            // Assigned only after the scheduler has started, so a failure anywhere above leaves
            // _scheduler null.
            _scheduler = scheduler;
        }

        /// <summary>
        /// Marks the old tasks to obsolete.
        /// </summary>
        private void SetTasksToObsolete()
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin(false);

            foreach (var task in _daoFactory.CreateDaoTask(transaction).GetTasksToSetAsObsolete())
            {
                var localTask = task;
                var job = new TaskJob(localTask, TaskHelper.SetTaskToObsolete, _logger);
                // A stop date already past gives null, and the job runs at once; a future one,
                // such as tomorrow, makes the job run at that moment.
                var endDate = task.DateStop <= DateTime.UtcNow ? (DateTime?) null : task.DateStop;
                Schedule(job, endDate);
            }

            transaction.CloseSession();
        }

        /// <summary>
        /// Marks the scheduled tasks to published.
        /// </summary>
        private void SetTasksToPublished()
        {
            var transaction = _daoFactory.CreateDaoTransaction();
            transaction.Begin(false);

            foreach (var task in _daoFactory.CreateDaoTask(transaction).GetTasksToSetAsPublished())
            {
                var localTask = task;
                var job = new TaskJob(localTask, TaskHelper.SetTaskToPublished, _logger);
                // Same rule as for obsolete tasks: a past scheduled date runs the job now, a
                // future one waits for it.
                var scheduled = task.DateScheduled <= DateTime.UtcNow ? (DateTime?) null : task.DateScheduled;
                Schedule(job, scheduled);
            }

            transaction.CloseSession();
        }

        /// <summary>
        /// Schedules the specified job.
        /// </summary>
        /// <param name="job">The job to schedule.</param>
        /// <param name="runTime">The run time.</param>
        /// <exception cref="ArgumentNullException">job</exception>
        public void Schedule<T>(T job, DateTime? runTime = null)
            where T : Job
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // A null runTime gives a trigger that starts immediately; a past one makes
            // CreateTrigger throw.
            var trigger = CreateTrigger(runTime);

            _logger.Debug($"#=> Schedules the job « {job.Name} » for running at: {trigger.StartTimeUtc.LocalDateTime:G}");
            // GetAwaiter().GetResult blocks until Quartz has stored the job and rethrows its
            // exception without an AggregateException wrapper.
            _scheduler.ScheduleJob(job.Detail, trigger).GetAwaiter().GetResult();
            _logger.Info($"#=> The job « {job.Name} » has been scheduled for running at: {trigger.StartTimeUtc.LocalDateTime:G}");
        }

        private ITrigger CreateTrigger(DateTime? runTime = null)
        {
            var trigger = TriggerBuilder.Create();

            // The Kind of runTime decides how it is read before the comparison with the local
            // clock.
            if (runTime == null)
            {
                trigger = trigger.StartNow();
            }
            else
            {
                var timeKind = runTime.Value.Kind;

                switch (timeKind)
                {
                    // An unspecified kind is taken as local time without shifting it.
                    case DateTimeKind.Unspecified:
                        runTime = DateTime.SpecifyKind(runTime.Value, DateTimeKind.Local);
                        break;

                    // UTC values are converted, so 12:00 UTC on a UTC+2 machine becomes 14:00
                    // local; Local values fall through unchanged.
                    case DateTimeKind.Utc:
                        runTime = runTime.Value.ToLocalTime();
                        break;
                }

                var date = DateTime.Now;

                // Equal to now also counts as too early.
                if (runTime <= date)
                {
                    throw new SchedulerException("Unable to create a trigger before now");
                }

                // The local DateTime becomes a DateTimeOffset with the machine's current local
                // offset.
                trigger = trigger.StartAt(runTime.Value);
            }

            return trigger.Build();
        }

        /// <summary>
        /// Starts the active configurations.
        /// </summary>
        private void StartActiveConfigurations()
        {
            using (var context = new SchedulingContext(_scheduler, null, "Start active configuration"))
            {
                try
                {
                    var configurations = context.GetActiveConfigurations();

                    // Pluralises the count: 0 or 1 gives "configuration", 2 or more gives
                    // "configurations".
                    _logger.Info($"{configurations.Count} configuration{(configurations.Count > 1 ? "s" : "")} found");

                    foreach (var configuration in configurations)
                    {
                        // Errors are caught for each configuration, so one that fails to build or
                        // schedule does not stop the rest.
                        try
                        {
                            var job = context.CreateJob(configuration);
                            // A null job from CreateJob means the configuration is skipped.
                            job?.Schedule();
                        }
                        catch (Exception ee)
                        {
                            _logger.Error(ee);
                        }
                    }
                }
                catch (Exception te)
                {
                    // Only failures outside the loop, such as loading the configurations, reach
                    // the context.
                    context.ExceptionHandled(te);
                }
            }
        }

        /// <summary>
        /// Disposes the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public bool StopConfiguration(SchedulingConfiguration configuration)
        {
            try
            {
                // The key string must match the identity JobBase gives the job, the identifier's
                // string form.
                var key = JobKey.Create(configuration.Identifier.ToString());
                var job = QuartzHelper.GetJobDetail(_scheduler, key);

                // A job that is not registered counts as already stopped and reports success.
                if (job == null) return true;

                _logger.Info("Stopping job : {0}", job.Key);

                // Quartz also removes the job's triggers; the result is false when the scheduler
                // held no such job.
                return QuartzHelper.DeleteJob(_scheduler, key);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                // Any failure, including one from GetJobDetail, is logged and reported as false
                // rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Starts the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public bool StartConfiguration(SchedulingConfiguration configuration)
        {
            var info = $"Start configuration: {configuration.Identifier}";

            using (var context = new SchedulingContext(_scheduler, null, info))
            {
                try
                {
                    var job = context.CreateJob(configuration);

                    if (job == null)
                    {
                        // A configuration that yields no job reports false without scheduling
                        // anything.
                        return false;
                    }

                    // The next fire time returned here is not used by this method.
                    job.Schedule();

                    return true;
                }
                catch (Exception te)
                {
                    context.ExceptionHandled(te);
                    return false;
                }
            }
        }

        /// <summary>
        /// Schedules this configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        internal DateTime? Schedule(SchedulingConfiguration configuration)
        {
            DateTime? date = null;

            using (var context = new ScheduledTaskContext(_scheduler, null, null))
            {
                try
                {
                    var job = context.CreateJob(configuration);

                    if (job != null)
                    {
                        // The date is the first fire time from JobBase.Schedule.
                        date = job.Schedule();
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged and give null, so null means either no job or a failure.
                    _logger.Error(e);
                }
            }

            return date;
        }

        #endregion
    }
}
