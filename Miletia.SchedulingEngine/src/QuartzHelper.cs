using System;
using System.Threading.Tasks;
using Quartz;
using Miletia.Common.Logging;

namespace Miletia.SchedulingEngine
{
    /// <summary>
    /// <para>#FR | Classe statique permettant de simplifier l'utilisation des méthodes basées sur le modèle d'asynchonisme: APM ! </para>
    /// <para>#EN | Static class enabling to simplify the use of methods on the asynchronisme model basis: APM ! </para>
    /// </summary>
    internal static class QuartzHelper
    {
        #region Fields

        private static readonly ILogger _logger = Logger.GetLogger(typeof(QuartzHelper), "Scheduler");

        #endregion

        #region Extension methods

        /// <summary>
        /// <para>#EN | Schedules the given job.</para>
        /// <para>#FR | Schédule le job.</para>
        /// </summary>
        /// <param name="scheduler">#EN | The scheduler on which to schedule the job.
        ///                         #FR | Le scheduler sur lequelle on doit lancer le job.</param>
        /// <param name="jobDetail">#EN | The job to schedule.
        ///                         #FR | Le job à schédule.</param>
        /// <param name="trigger">#EN | The trigger.
        ///                       #FR | Le déclencheur.</param>
        /// <returns>#EN | Returns the date when the job will pass for the first time.
        ///          #FR | Renvoie la date de la première fois que le job passera.</returns>
        public static DateTimeOffset ScheduleJob(this IScheduler scheduler, IJobDetail jobDetail, ITrigger trigger)
        {
            // The Quartz call returns a task; this wrapper blocks until it finishes so callers get
            // a plain synchronous result.
            var task = scheduler.ScheduleJob(jobDetail, trigger);
            // Read from the trigger before the task completes; a trigger with no computed fire
            // time yet logs an empty date.
            var date = trigger.GetNextFireTimeUtc()?.LocalDateTime;
            string log = $"Schedule job {jobDetail.Key.Name} for run at {date}";

            // The failure continuation only logs; the fault itself reaches the caller through the
            // wait below.
            task.ContinueWith(t =>
            {
                _logger.Error($"[FAILURE] {log}", t.Exception?.InnerException);
            }, TaskContinuationOptions.OnlyOnFaulted);

            // When the scheduling task faults, this continuation is cancelled, so the wait below
            // is made on the scheduling task itself to surface the original fault.
            var subTask = task.ContinueWith(t =>
            {
                _logger.Info($"[SUCCESS] {log}");
                return t.Result;

            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            try
            {
                task.Wait();
            }
            catch (AggregateException ae)
            {
                // Unwraps the aggregate so callers catch the inner exception type instead of
                // AggregateException.
                throw ae.InnerException ?? ae;
            }

            // Returns the first fire time that Quartz reported for the trigger.
            return subTask.Result;
        }

        /// <summary>
        /// <para>#EN | Retreives the linked job detail.</para>
        /// <para>#FR | Récupère les détails d'un job.</para>
        /// </summary>
        /// <param name="scheduler">#EN | The scheduler on which to schedule the job.
        ///                         #FR | Le scheduler sur lequelle on doit lancer le job.</param>
        /// <param name="jobKey">#EN | The job name identifier.
        ///                      #FR | L'identifiant du job.</param>
        public static IJobDetail GetJobDetail(this IScheduler scheduler, JobKey jobKey)
        {
            // Same blocking pattern as ScheduleJob; the result is null when no job has this key.
            var task = scheduler.GetJobDetail(jobKey);
            string log =  $"Get detail for job {jobKey.Name}";

            task.ContinueWith(t =>
            {
                _logger.Error($"[FAILURE] {log}", t.Exception?.InnerException);
            }, TaskContinuationOptions.OnlyOnFaulted);

            var subTask = task.ContinueWith(t =>
            {
                _logger.Info($"[SUCCESS] {log}");
                return t.Result;

            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            try
            {
                task.Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException ?? ae;
            }

            return subTask.Result;
        }

        /// <summary>
        /// <para>#EN | Deletes the given job.</para>
        /// <para>#FR | Supprime le job.</para>
        /// </summary>
        /// <param name="scheduler">#EN | The scheduler on which to schedule the job.
        ///                         #FR | Le scheduler sur lequelle on doit lancer le job.</param>
        /// <param name="jobKey">#EN | The job name identifier.
        ///                      #FR | L'identifiant du job.</param>
        public static Boolean DeleteJob(this IScheduler scheduler, JobKey jobKey)
        {
            // Same blocking pattern; the result is false when no job had this key.
            var task = scheduler.DeleteJob(jobKey);
            string log = $"Delete job {jobKey.Name}";

            task.ContinueWith(t =>
            {
                _logger.Error($"[FAILURE] {log}", t.Exception?.InnerException);
            }, TaskContinuationOptions.OnlyOnFaulted);

            var subTask = task.ContinueWith(t =>
            {
                _logger.Info($"[SUCCESS] {log}");
                return t.Result;

            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            try
            {
                task.Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException ?? ae;
            }

            return subTask.Result;
        }

        #endregion
    }
}
