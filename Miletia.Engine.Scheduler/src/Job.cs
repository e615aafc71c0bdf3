using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Engine.Scheduler
{
    /// <summary>
    ///     Represents a job
    /// </summary>
    public abstract class Job
    {
        /// <summary>
        ///     Gets the internal job name
        /// </summary>
        public string Name { get; }

        /// <summary>
        ///     Gets the job detail
        /// </summary>
        public IJobDetail Detail { get; }

        /// <summary>
        ///     Internal job datamap key
        /// </summary>
        private const string DATA_MAP_JOB_KEY = "job";

        /// <summary>
        ///     Occurs when a job has an error
        /// </summary>
        public event JobFailureHandler OnFailure;

        /// <summary>
        ///     Occurs when a job completes
        /// </summary>
        public event JobCompleteHandler OnComplete;

        /// <summary>
        ///     The logger of this instance
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        ///     Initializes a new instance of the <see cref="Job" /> class
        /// </summary>
        /// <param name="name">The internal job name. MUST be unique</param>
        protected Job(string name)
        {
            // The logger is taken per instance so that the worker thread can log under this job's
            // own logger.
            _logger = Logger.GetLogger(this);

            Name = name;

            // The job puts itself into the data map so that every new InternalJob created by
            // Quartz can find its way back to this object.
            var map = new JobDataMap((IDictionary<string, object>)new Dictionary<string, object> { [DATA_MAP_JOB_KEY] = this });
            // The identity is the job name alone, so two jobs with the same name share one key and
            // clash when both are scheduled.
            Detail = JobBuilder.Create<InternalJob>()
                               .WithIdentity(Name)
                               .UsingJobData(map)
                               .Build();
        }

        /// <summary>
        ///     Represents the Quartz IJob implementation
        /// </summary>
        private class InternalJob : IJob
        {
            /// <summary>
            ///     Locker
            /// </summary>
            private static readonly object ExecuteLocker = new object();

            /// <summary>
            ///     The running thread
            /// </summary>
            private readonly System.Threading.Thread _thread;

            /// <summary>
            ///     Initializes a new instance of the <see cref="InternalJob" /> class
            /// </summary>
            public InternalJob()
            {
                // Each execution gets its own InternalJob and so its own thread, because a thread
                // can be started only once.
                _thread = new System.Threading.Thread(Do);
            }

            /// <summary>
            ///     Thread method
            /// </summary>
            /// <param name="parameter">The parameter</param>
            private void Do(object parameter)
            {
                // Get parameter
                var info = parameter as JobInfo;
                // Without a JobInfo nothing runs and the reset event is never set.
                if (info == null)
                {
                    // Nothing to do... Exiting...
                    return;
                }

                var job = info.Job;
                if (job == null)
                {
                    // Nothing to do... Exiting...
                    return;
                }


                // Setup thread name
                Utils.SetThreadName("Job: " + job.Name);

                // Execute the job
                Do(job, info.FireTime ?? DateTimeOffset.UtcNow);

                // End
                info.ResetEvent?.Set();
            }

            /// <summary>
            /// OnFailure and OnComplete are raised on the worker thread; OnComplete is raised even
            /// after a failure.
            /// </summary>
            private void Do(Job job, DateTimeOffset fireTime)
            {
                var logger = job._logger;

                // The outer try turns every failure into a single OnFailure call, so no exception
                // leaves the worker thread.
                try
                {
                    // We have been requested to run
                    logger.Info($"#=> The job « {job.Name} » has been successfully fired at {fireTime.ToLocalTime():G}");

                    // Anti-reentrance
                    lock (ExecuteLocker)
                    {
                        // Every failure inside OnTriggerFired is wrapped as a SchedulerException;
                        // only its message is kept, so the inner exception and its stack are lost.
                        try
                        {
                            job.OnTriggerFired(fireTime.ToUniversalTime());
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            System.Threading.Thread.ResetAbort();
                            // The abort is caught here and replaced by a SchedulerException so
                            // that Interrupt ends up as a normal failure.
                            throw new SchedulerException("The « " + job.Name + " » has been aborted");
                        }
                        catch (Exception ex)
                        {
                            throw new SchedulerException("An error occurred while processing the job « " + job.Name + " » : " + ex.Message);
                        }
                        finally
                        {
                            logger.Info("#=> The job « " + job.Name + " » is finished");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by OnFailure handlers are not caught; OnComplete is still
                    // raised from the finally block.
                    job.OnFailure?.Invoke(ex);
                }
                finally
                {
                    // The completion time is taken when the run ends, not at the fire time.
                    job.OnComplete?.Invoke(DateTimeOffset.UtcNow);
                }
            }

            /// <summary>
            /// The Quartz worker thread blocks until the job thread sets the reset event, so the
            /// single pool thread stays busy for the whole run.
            /// </summary>
            Task IJob.Execute(IJobExecutionContext context)
            {
                try
                {
                    // Every error here, including a missing or wrong data map entry, is only
                    // logged; nothing is reported to OnFailure and no completion event is raised.
                    if (context == null)
                    {
                        throw new ArgumentNullException(nameof(context));
                    }

                    // Build operand
                    var operand = new JobInfo { FireTime = context.FireTimeUtc, Job = (Job)context.JobDetail.JobDataMap.Get(DATA_MAP_JOB_KEY), ResetEvent = new System.Threading.ManualResetEvent(false) };

                    // Start thread to be able to interrupt it later if needed
                    _thread.Start(operand);
                    context.CancellationToken.Register(Interrupt);

                    // Wait reset event to be able to continue
                    operand.ResetEvent.WaitOne();
                }
                catch (Exception ex)
                {
                    // Log error
                    Logger.GetLogger(this).Error("An error raised while executing job", ex);
                }

                return Task.CompletedTask;
            }

            /// <summary>
            /// Thread.Abort throws a ThreadAbortException inside the running job, which Do turns
            /// into a failure. Called when Quartz cancels the execution (IScheduler.Interrupt).
            /// </summary>
            private void Interrupt()
            {
                _thread?.Abort();
            }
        }

        /// <summary>
        /// This is the argument for the job thread: the job itself, its fire time, and the event
        /// that releases the Quartz thread.
        /// </summary>
        private class JobInfo
        {
            public Job Job { get; set; }

            public DateTimeOffset? FireTime { get; set; }

            public System.Threading.ManualResetEvent ResetEvent { get; set; }
        }

        /// <summary>
        ///     Executed when a <see cref="Job" /> objct has been fired
        /// </summary>
        /// <param name="jobFireTime">The UTC job fire time</param>
        protected abstract void OnTriggerFired(DateTimeOffset jobFireTime);
    }
}
