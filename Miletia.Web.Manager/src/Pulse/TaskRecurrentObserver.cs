namespace Miletia.Web.Manager.Pulse
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using NHibernate;
    using Miletia.Async;
    using Miletia.Async.EventArgs;
    using Miletia.Async.Events;
    using Miletia.Async.Tasks;
    using Miletia.Common.AutomaticPolicies;
    using Miletia.Common.Logging;
    using Miletia.Controllers.Web.Common.Data;
    using Miletia.Dao;
    using Miletia.Dao.Repository.Tasks;
    using Miletia.Engine.Pulse;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Tasks;
    using Miletia.Manager.Common.Utils;
    using Miletia.SchedulingEngine;

    /// <summary>
    /// Timer task daemon for recurrents (Web)
    /// </summary>
    public class TaskRecurrentObserver : IPulseObserver
    {
        /// <summary>
        /// The transaction for the task
        /// </summary>
        private DaoTransaction transaction;

        /// <summary>
        /// The dao factory
        /// </summary>
        private DaoFactory factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskRecurrentObserver" /> class.
        /// </summary>
        public TaskRecurrentObserver()
        {
            // The pulse ratio is read from app settings. A missing, unparsable or zero value falls
            // back to 1, so the observer always has a positive ratio.
            string taskRecurrentPulseRatio = ConfigurationManager.AppSettings["ManagerTaskRecurrentRatio"];
            int ratio = 0;
            if (!string.IsNullOrEmpty(taskRecurrentPulseRatio))
            {
                int.TryParse(taskRecurrentPulseRatio, out ratio);
            }

            if (ratio == 0)
            {
                ratio = 1;
            }

            this.Ratio = ratio;
            this.IsAvailable = true;
            this.factory = new DaoFactory();
        }

        /// <summary>
        /// Gets or sets the ratio (1 = 1 sec)
        /// </summary>
        public int Ratio { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is available.
        /// </summary>
        /// <value><c>true</c> if this instance is available; otherwise, <c>false</c>.</value>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Executes the operations
        /// </summary>
        /// <returns>need update</returns>
        public bool Tick()
        {
            // IsAvailable stays false for the whole tick. It is set back to true after the comet
            // events are raised, also when the tick failed.
            this.IsAvailable = false;

            this.transaction = this.factory.CreateDaoTransaction();
            bool updateTaskList = false;
            try
            {
                this.transaction.Begin();
                // Flushing waits for Commit, so the configurations, tasks and template changes of
                // this tick reach the database together or not at all.
                this.transaction.Session.FlushMode = FlushMode.Commit;
                DaoConfigurationTaskRecurrent daoConfigurationTask = this.factory.CreateDaoConfigurationTaskRecurrent(this.transaction);
                updateTaskList = this.CheckActiveRecurrents(daoConfigurationTask);
                this.transaction.Commit();
                // The session's flush mode goes back to Auto only after a successful commit.
                this.transaction.Session.FlushMode = FlushMode.Auto;
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
            }
            finally
            {
                this.transaction.CloseSession();
            }

            // Clients are notified after the session is closed, so a refresh reads committed data.
            bool mustBeNotified = this.ManageCometEvents(updateTaskList);
            this.IsAvailable = true;
            return mustBeNotified;
        }

        /// <summary>
        /// Manage all events for comet
        /// </summary>
        /// <param name="updateTaskList">if set to <c>true</c> [update task list].</param>
        /// <returns>the event between the web app and the taskrecurrent observer</returns>
        private bool ManageCometEvents(bool updateTaskList)
        {
            bool mustBeNotified = false;

            if (updateTaskList)
            {
                // The task lists that clients refresh whenever any active recurrent was examined.
                AsyncRequestEngine.Instance.RefreshTasksList();
                mustBeNotified = true;
            }

            return mustBeNotified;
        }

        /// <summary>
        /// Check if a configuration is active
        /// </summary>
        /// <param name="daoConfigurationTask">The dao configuration task.</param>
        /// <returns>if the configuration is active</returns>
        private bool CheckActiveRecurrents(DaoConfigurationTaskRecurrent daoConfigurationTask)
        {
            bool updateTaskList = false;
            IList<Miletia.Manager.Common.Domain.Tasks.ConfigurationTaskRecurrent> configurations = daoConfigurationTask.GetAllActive();
            DateTime now = DateTime.Now;
            if (configurations != null)
            {
                foreach (Miletia.Manager.Common.Domain.Tasks.ConfigurationTaskRecurrent configuration in configurations)
                {
                    if (configuration != null)
                    {
                        // Any non-null active configuration marks the list for refresh. When a
                        // task is due, this flag is overwritten by the result of
                        // CreateNextTaskRecurrent.
                        updateTaskList = true;
                        if (configuration.NextTask != null)
                        {
                            // An occurrence is due once either its stop or its scheduled time has
                            // passed.
                            if (configuration.NextTask.DateStop < now || configuration.NextTask.DateScheduled < now)
                            {
                                updateTaskList = this.CreateNextTaskRecurrent(configuration);
                            }
                        }

                        // Every active configuration is saved, even when no new occurrence was
                        // planned.
                        daoConfigurationTask.SaveOrUpdate(configuration);
                    }
                }
            }

            return updateTaskList;
        }

        /// <summary>
        /// Set the tasks obsolete in function of its date
        /// </summary>
        /// <param name="task">task to update</param>
        /// <returns>a boolean</returns>
        private bool SetTaskObsolete(TaskRecurrentPoco task)
        {
            bool updateTaskList = false;
            // Only a task whose stop date has passed can become obsolete.
            if (task != null && task.DateStop <= DateTime.Now)
            {
                updateTaskList = this.TaskIsNotFinished(task);
            }

            return updateTaskList;
        }

        /// <summary>
        /// Manages the task in function if they aren't finished.
        /// </summary>
        /// <param name="task">the task to update</param>
        /// <returns>
        /// If the task needs to update the list of tasks in the web client
        /// </returns>
        private bool TaskIsNotFinished(TaskRecurrentPoco task)
        {
            bool updateTaskList = false;
            // A task already Obsolete (the expiry job marks it at its stop date, or an earlier
            // tick did) is not marked again, so its TaskObsolete trigger is raised only once.
            if (task.State != TaskPoco.TaskResponseState.Finished
                && task.State != TaskPoco.TaskResponseState.FinishedSuccess
                && task.State != TaskPoco.TaskResponseState.FinishedError
                && task.State != TaskPoco.TaskResponseState.Obsolete)
            {
                updateTaskList = this.TaskIsObsolete(task);
            }

            return updateTaskList;
        }

        /// <summary>
        /// Manages the task obsolete.
        /// </summary>
        /// <param name="task">the task to update</param>
        /// <returns>The boolean for definied the task is obsolete</returns>
        private bool TaskIsObsolete(TaskRecurrentPoco task)
        {
            // Paused or in-progress tasks that already have an end date are left as they are.
            // Every other unfinished task is marked Obsolete and a TaskObsolete trigger is raised.
            if (((task.State == TaskPoco.TaskResponseState.Paused
                 || task.State == TaskPoco.TaskResponseState.InProgress)
                && task.DateEnd != DateTime.MinValue) == false)
            {
                task.State = TaskPoco.TaskResponseState.Obsolete;
                Publisher.CreateAndPerformTaskDataTrigger(
                    task,
                    null,
                    this.transaction,
                    TriggerType.TaskObsolete,
                    false,
                    PublisherType.System,
                    0);
            }

            // This returns true also for a task that was already Obsolete before the call.
            return task.State == TaskPoco.TaskResponseState.Obsolete;
        }

        /// <summary>
        /// Updates the state of the previous task.
        /// </summary>
        /// <param name="configuration">The configuration of task recurrent</param>
        private void UpdatePreviousTaskState(ConfigurationTaskRecurrent configuration)
        {
            if (configuration != null && this.SetTaskObsolete(configuration.PreviousTask))
            {
                var daoTaskRecurrent = this.factory.CreateDaoTaskRecurrent(this.transaction);
                daoTaskRecurrent.SaveOrUpdate(configuration.PreviousTask);
            }
        }

        /// <summary>
        /// Create the task for the recurrence task in the task list and update the configuration
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>The boolean for definied the task is created</returns>
        private bool CreateNextTaskRecurrent(ConfigurationTaskRecurrent configuration)
        {
            bool taskCreated = false;
            IList<AgentPoco> agents = null;
            if (configuration.PreviousTask != null)
            {
                // The agents come from the previous occurrence, or from the next one when there is
                // no previous occurrence. With no agents, nothing is rotated or published.
                agents = configuration.PreviousTask.AssignedAgents.Select(t => t.Agent).ToList();
            }
            else if (configuration.NextTask != null)
            {
                agents = configuration.NextTask.AssignedAgents.Select(t => t.Agent).ToList();
            }

            if (agents != null && agents.Count > 0)
            {
                // The previous occurrence leaves the configuration here: past its stop date and
                // unfinished, it is marked obsolete.
                this.UpdatePreviousTaskState(configuration);
                TaskRecurrentPoco previousTask = configuration.PreviousTask;
                TaskRecurrentPoco nextTask = configuration.NextTask;
                // The pending occurrence becomes the previous one, and a fresh copy of it becomes
                // the next one. The old pair is kept locally so it can be restored by the
                // rollback.
                configuration.PreviousTask = nextTask;
                // A past occurrence that never left WaitingForAgent is reset to None, so it is no
                // longer shown as waiting.
                if (configuration.PreviousTask.State == TaskPoco.TaskResponseState.WaitingForAgent && configuration.PreviousTask.DateScheduled < DateTime.Now)
                {
                    configuration.PreviousTask.State = TaskPoco.TaskResponseState.None;
                }

                configuration.NextTask = DuplicateTask(configuration.PreviousTask);
                SetNextDate(configuration);

                taskCreated = this.CheckErrorAndPublish(configuration, nextTask, previousTask, agents);
                if (taskCreated)
                {
                    AsyncRequestEngine.Instance.RefreshTasksList(TaskType.Current);
                }
            }

            return taskCreated;
        }

        /// <summary>
        /// Checks the error and publish.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="nextTask">The next task.</param>
        /// <param name="previousTask">The previous task.</param>
        /// <param name="agents">The agents.</param>
        /// <returns>if the task has been published</returns>
        private bool CheckErrorAndPublish(ConfigurationTaskRecurrent configuration, TaskRecurrentPoco nextTask, TaskRecurrentPoco previousTask, IList<AgentPoco> agents)
        {
            bool taskCreated = false;
            if (configuration.NextTask != null)
            {
                // An invalid new schedule restores the earlier previous/next pair, and nothing is
                // published.
                if (this.ConfigNeedRollback(configuration, nextTask, previousTask))
                {
                    configuration.PreviousTask = previousTask;
                    configuration.NextTask = nextTask;
                }
                else
                {
                    configuration.NextTask.Hidden = false;
                    Publisher publisher = new Publisher(this.factory, this.transaction);
                    publisher.PublisherType = PublisherType.RecurrentTask;
                    publisher.PublisherId = configuration.Id;
                    TemplatePoco template = configuration.NextTask.TemplateSource;
                    if (template != null)
                    {
                        // The template records this recurrent as its last publisher before
                        // publishing. These fields are set even if publishing then fails.
                        template.LastPublicationDate = DateTime.Now;
                        template.LastPublisherType = PublisherType.RecurrentTask;
                        template.LastPublisherId = configuration.Id;
                    }

                    publisher.PublishTask(configuration.NextTask, agents);
                    taskCreated = true;

                    if (taskCreated && template != null)
                    {
                        AsyncRequestEngine.Instance.RefreshTemplatesList();
                    }
                }
            }

            return taskCreated;
        }

        /// <summary>
        /// Configs the need rollback.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="nextTask">The next task.</param>
        /// <param name="previousTask">The previous task.</param>
        /// <returns>If this need a rollback</returns>
        private bool ConfigNeedRollback(ConfigurationTaskRecurrent configuration, TaskRecurrentPoco nextTask, TaskRecurrentPoco previousTask)
        {
            // Rollback is needed when the new date is past the configuration's stop date, or when
            // it repeats either earlier occurrence. Publishing a repeat would duplicate a run.
            bool outOfDateStop = configuration.NextTask.DateScheduled > configuration.DateStop;
            bool nextTaskIsSame = nextTask != null && configuration.NextTask.DateScheduled == nextTask.DateScheduled;
            bool previousTaskIsSame = previousTask != null && configuration.NextTask.DateScheduled == previousTask.DateScheduled;
            return outOfDateStop || nextTaskIsSame || previousTaskIsSame;
        }

        /// <summary>
        /// Duplicates the task recurrent to create a new one.
        /// </summary>
        /// <param name="previousTask">The original task recurrent.</param>
        /// <returns>the new task recurrent duplicated</returns>
        internal static TaskRecurrentPoco DuplicateTask(TaskRecurrentPoco previousTask)
        {
            TaskRecurrentPoco nextTask = new TaskRecurrentPoco
                                      {
                                          Name = previousTask.Name,
                                          Configuration = previousTask.Configuration,
                                          Remaining = previousTask.AssignedAgents.Count,
                                          TemplateSource = previousTask.TemplateSource,
                                          GroupNotification = previousTask.GroupNotification
                                      };
            ManagerCommon.LoadCommands(previousTask, nextTask);
            return nextTask;
        }

        /// <summary>
        /// Sets the next date.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        [ExcludeFromCodeCoverage]
        internal static void SetNextDate(ConfigurationTaskRecurrent configuration)
        {
            DateTime newStop = default(DateTime);
            // GetNextStartTime dereferences configuration, so the null check below does not
            // protect this call.
            DateTime newStart = GetNextStartTime(configuration);

            if (configuration != null)
            {
                switch (configuration.Unit)
                {
                    case RecurrentUnit.Second:
                        newStop = newStart.AddSeconds(configuration.ValueUnit);
                        break;
                    case RecurrentUnit.Minute:
                        newStop = newStart.AddMinutes(configuration.ValueUnit);
                        break;
                    case RecurrentUnit.Hour:
                        newStop = newStart.AddHours(configuration.ValueUnit);
                        break;
                    case RecurrentUnit.Day:
                        newStop = newStart.AddDays(configuration.ValueUnit);
                        break;
                    case RecurrentUnit.Month:
                        newStop = newStart.AddMonths(configuration.ValueUnit);
                        break;
                    case RecurrentUnit.Year:
                        newStop = newStart.AddYears(configuration.ValueUnit);
                        break;
                }

                configuration.NextTask.DateScheduled = newStart;
                configuration.NextTask.DateStop = newStop;

                if (configuration.NextTask.DateScheduled == configuration.PreviousTask.DateScheduled)
                {
                    // When the computed start equals the previous start, both dates are pushed
                    // forward one period. Stop then becomes start plus one period.
                    configuration.NextTask.DateScheduled = configuration.NextTask.DateScheduled.Add(TransformToTimeSpan(configuration.ValueUnit, configuration.Unit, configuration.PreviousTask.DateScheduled));
                    configuration.NextTask.DateStop = configuration.NextTask.DateScheduled.Add(TransformToTimeSpan(configuration.ValueUnit, configuration.Unit, configuration.PreviousTask.DateScheduled));
                }

                // Only future occurrences wait for an agent. An occurrence whose start is already
                // past keeps the state set by DuplicateTask.
                if (configuration.NextTask.DateScheduled > DateTime.Now)
                {
                    configuration.NextTask.State = TaskPoco.TaskResponseState.WaitingForAgent;
                }
            }
        }

        /// <summary>
        /// Gets the next start time.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>the next date where the task will be reschedule</returns>
        private static DateTime GetNextStartTime(ConfigurationTaskRecurrent configuration)
        {
            DateTime newStart;
            DateTime now = DateTime.Now;
            DateTime motherStart = configuration.DateStart;
            // The period length depends on the occurrence's own date for Month and Year units.
            // Example: 1 month from 31 January is 28 or 29 days, while from 1 March it is 31 days.
            TimeSpan period = TransformToTimeSpan(configuration.ValueUnit, configuration.Unit, configuration.NextTask.DateScheduled);
            // The start is aligned to whole periods counted from DateStart, and truncated down.
            // Example: DateStart at 10:00, an hourly period and now at 12:40 give 2 whole periods,
            // so the start is 12:00. Before DateStart, the elapsed time is zero and the start is
            // DateStart.
            TimeSpan timeBetween = now < configuration.DateStart ? configuration.DateStart.Subtract(motherStart) : DateTime.Now.Subtract(motherStart);
            // A zero or negative period, such as ValueUnit 0, would divide by zero. In that case
            // the start stays at DateStart.
            if (period.Ticks > 0)
            {
                long elapsedPeriods = timeBetween.Ticks / period.Ticks;
                TimeSpan timeSpan = TimeSpan.FromTicks(elapsedPeriods * period.Ticks);
                newStart = motherStart.Add(timeSpan);
            }
            else
            {
                newStart = motherStart;
            }

            return newStart;
        }

        /// <summary>
        /// Transforms value, unit and date to TimeSpan.
        /// </summary>
        /// <param name="valueUnit">The value unit.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="startDate">The start date.</param>
        /// <returns>the value of the unit of time</returns>
        [ExcludeFromCodeCoverage]
        public static TimeSpan TransformToTimeSpan(int valueUnit, RecurrentUnit unit, DateTime startDate)
        {
            TimeSpan delay = default(TimeSpan);

            switch (unit)
            {
                case RecurrentUnit.Year:
                    // Month and Year lengths vary, so they are measured from startDate. Day and
                    // smaller units have fixed lengths.
                    delay = startDate.AddYears(valueUnit).Subtract(startDate);
                    break;
                case RecurrentUnit.Month:
                    delay = startDate.AddMonths(valueUnit).Subtract(startDate);
                    break;
                case RecurrentUnit.Day:
                    delay = new TimeSpan(valueUnit, 0, 0, 0);
                    break;
                case RecurrentUnit.Hour:
                    delay = new TimeSpan(0, valueUnit, 0, 0);
                    break;
                case RecurrentUnit.Minute:
                    delay = new TimeSpan(0, 0, valueUnit, 0);
                    break;
                case RecurrentUnit.Second:
                    delay = new TimeSpan(0, 0, 0, valueUnit);
                    break;
            }

            return delay;
        }

        /// <summary>
        /// Sets Dao Factory. USE FOR TEST ONLY.
        /// </summary>
        /// <param name="daoFactory">The dao factory.</param>
        public void SetDaoFactory(DaoFactory daoFactory)
        {
            this.factory = daoFactory;
        }
    }
}
