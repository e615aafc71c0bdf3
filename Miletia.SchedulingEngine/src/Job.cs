/*
 * Lets each Job subclass run as a Quartz job. The constructor puts the instance into its own job
 * detail's data map, and the nested InternalJob that Quartz runs reads it back from there.
 * InternalJob then calls OnTriggerFired on a pool task. A static lock lets only one call run at a
 * time across all Job subclasses, and failures come back as SchedulerException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Util;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.SchedulingEngine
{
    /// <summary>
    /// Defines a job handler
    /// </summary>
    public abstract class Job
    {
        /// <summary>
        /// The constructor writes under this key and InternalJob reads it back, so both must use
        /// it.
        /// </summary>
        private const string DATA_MAP_JOB_KEY = "job";
        /// <summary>
        /// Being static, the lock is shared by every Job subclass, not held per instance.
        /// </summary>
        private static readonly object ExecuteLocker = new object();
        private readonly ILogger _logger;
        /// <summary>
        /// Gets the name of the job
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the Quartz job detail
        /// </summary>
        public IJobDetail Detail { get; private set; }
        
        protected Job(ILogger logger)
        {
            _logger = logger ?? Logger.GetLogger(this, null);
            var jobMap = new JobDataMap((IDictionary<string, object>)new Dictionary<string, object>(1) { { DATA_MAP_JOB_KEY, this } });
            // Quartz builds InternalJob itself, so the Job instance reaches it only through this
            // data map.
            Detail = JobBuilder.Create<InternalJob>().UsingJobData(jobMap).Build();
        }

        private sealed class InternalJob : IJob
        {
            private void Execute(Job job, DateTimeOffset fireTime)
            {
                Utils.SetThreadName("Job: " + job.Name);
                var logger = job._logger;
                logger.Info(string.Format("#=> The job « {0} » has been successfully fired at {1:G}", job.Name, fireTime.ToLocalTime()));
                
                lock (ExecuteLocker)
                {
                    try
                    {
                        // The subclass gets the fire time in UTC, while the log line above shows
                        // it in local time.
                        job.OnTriggerFired(fireTime.ToUniversalTime(), logger);
                    }
                    catch (ThreadAbortException)
                    {
                        throw new SchedulerException("The « " + job.Name + " » has been aborted");
                    }
                    catch (Exception ex)
                    {
                        // Only the inner exception's message is carried over, not its type or
                        // stack trace.
                        throw new SchedulerException("An error occurred while processing the job « " + job.Name + " » : " + ex.Message);
                    }
                    finally
                    {
                        logger.Info("#=> The job « " + job.Name + " » is finished");
                    }
                }                
            }
            Task IJob.Execute(IJobExecutionContext context)
            {
                var job = (Job) context.JobDetail.JobDataMap.Get(DATA_MAP_JOB_KEY);
                // The lock is taken on the pool thread, so waiting jobs take up pool threads.
                return Task.Factory.StartNew(() => {Execute(job, context.FireTimeUtc);});
            }
        }
        /// <summary>
        /// Occurs when the current job trigger is fired
        /// </summary>
        /// <param name="jobFireTime">The fire time of the job</param>
        /// <param name="logger">The current logger</param>
        protected abstract void OnTriggerFired(DateTimeOffset jobFireTime, ILogger logger);
    }
}
