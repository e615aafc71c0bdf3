/*
 * Serves the library panel's partial views and the JSON and actions behind recurrent (interval)
 * and scheduled (cron) task configurations. The DAO fields are bound to the request's transaction
 * in InitializeDaoObjects, while most actions create their own DAOs from daoFactory and
 * Transaction. The listing actions load configurations, look up the task each one targets and its
 * last created task, ask the scheduling engine for the next occurrence, and build view rows.
 * DeleteConfiguration and ResumeScheduledTask change configurations and their tasks through the
 * scheduler and the same transaction.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Miletia.Common;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine;
using Miletia.SchedulingEngine.Configuration;
using Miletia.Web.Manager.Extension;
using Miletia.Web.Manager.Models.Library;
using EntityType = Miletia.Manager.Common.Domain.Scheduling.EntityType;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController : WebController
    {
        /// <summary>
        /// Static, so one list is shared by every controller instance and every request.
        /// </summary>
        private static List<JsonDeleteFileModel> _notRemovableFiles;
        /// <summary>
        /// Set in InitializeDaoObjects, so these are valid only after the base controller has
        /// called it for the current transaction.
        /// </summary>
        private DaoRecipe _daoRecipe;
        private DaoTemplate _daoTemplate;
        private DaoCategory _daoCategory;
        private DaoFileBase _daoFileBase;
        private DaoGroupManual _daoGroupManual;
        private DaoMonitoringRule _daoMonitoringRule;
        private DaoConfigurationTaskRecurrent _daoConfigurationTaskRecurrent;

        /// <summary>
        /// Maps the RepositoryFiles folder under the application root and creates it when it is
        /// missing, so callers always get an existing directory to read or write.
        /// </summary>
        private DirectoryInfo GetRepositoryDirectory()
        {
            var repositoryDirectory = new DirectoryInfo(
                HttpContext.Server.MapPath(Path.DirectorySeparatorChar + "RepositoryFiles" + Path.DirectorySeparatorChar)
            );

            if (!repositoryDirectory.Exists)
            {
                repositoryDirectory.Create();
            }

            return repositoryDirectory;
        }

        /// <summary>
        /// Runs the base setup first, then builds one DAO per repository that this controller's
        /// actions use.
        /// </summary>
        protected override void InitializeDaoObjects(DaoTransaction daoTransaction)
        {
            base.InitializeDaoObjects(daoTransaction);

            _daoRecipe = daoFactory.CreateDaoRecipe(daoTransaction);
            _daoTemplate = daoFactory.CreateDaoTemplate(Transaction);
            _daoCategory = daoFactory.CreateDaoCategory(Transaction);
            _daoFileBase = daoFactory.CreateDaoFileBase(Transaction);
            _daoGroupManual = daoFactory.CreateDaoGroupManual(Transaction);
            _daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(daoTransaction, null);
            _daoConfigurationTaskRecurrent = daoFactory.CreateDaoConfigurationTaskRecurrent(daoTransaction);
        }

        /// <summary>
        /// Plain partial views; the OutputCache settings with NoStore and zero duration keep
        /// browsers and proxies from caching them.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult PanelLibrary()
        {
            return PartialView();
        }

        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Downloads()
        {
            return PartialView();
        }

        [HttpGet]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Uploads()
        {
            return PartialView();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right,singleView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult ListFiles()
        {
            return PartialView();
        }

        [HttpGet]
        [Authorize(Roles = RoleAuthorization.SuperadminOnly)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Filters()
        {
            return PartialView();
        }

        [HttpGet]
        [Authorize(Roles = "template_right_load,template_right_all")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult LoadTaskDevicesOnDevicesList(int taskId)
        {
            // Rejects zero and negative ids before any database call.
            if (taskId <= 0)
            {
                throw new LocalizedException("ItemEditionNoIdentifier");
            }

            var daoTask = daoFactory.CreateDaoScheduledTask(Transaction);

            // A null result means the task does not exist, which is reported as a generic error.
            var task = (TaskPoco)daoTask.Get(taskId);
            if (task == null)
            {
                throw new LocalizedException("Common_Error");
            }

            ((GlobalDataSession)DataSession).ClearSelectedAgents();
            // The selection is cleared first, so afterwards it holds exactly the agents assigned
            // to this task and nothing left over from an earlier selection.
            foreach (var id in task.AssignedAgents.Select(x => x.Agent.AgentIdentifier))
            {
                ((GlobalDataSession)DataSession).AddSelectedAgent(id);
            }

            // The JSON body is only an acknowledgement; the real effect is the change to the
            // session selection.
            return Json("OK", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds one RecurrentTask row per interval configuration, either a page chosen by start,
        /// size, filter and sort, or the single configuration named by id.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult PartialRecurrents(
            Guid? id = null,
            int start = 0, int size = 0, string filter = "0",
            string sidx = nameof(SchedulingConfiguration.StartDate), string sord = "asc")
        {
            IList<RecurrentTask> list = new List<RecurrentTask>();

            var daoTask = daoFactory.CreateDaoScheduledTask(Transaction);
            var daoConfiguration = daoFactory.CreateDaoSchedulingConfiguration(Transaction);

            IList<SchedulingIntervalConfiguration> configurations = null;

            // A missing or empty Guid means list mode; any other value loads that one
            // configuration and wraps it in a list so the loop below handles both cases.
            if (id == null || id == Guid.Empty)
            {
                configurations = daoConfiguration.GetIntervalConfigurations(EntityType.Task, start, size, filter, sidx, sord);
            }
            else
            {
                configurations = new List<SchedulingIntervalConfiguration>()
                {
                    daoConfiguration.Get(id.Value) as SchedulingIntervalConfiguration
                };
            }

            foreach (var configuration in configurations)
            {
                // SpecifyKind only labels the stored values as UTC and does not shift them, so a
                // stored 08:00 stays 08:00 but is now treated as UTC.
                var startDate = DateTime.SpecifyKind(configuration.StartDate, DateTimeKind.Utc);
                var endDate = new DateTime?(DateTime.SpecifyKind(configuration.EndDate, DateTimeKind.Utc));

                // The target task is used only to build the display name.
                var process = daoTask.Get(configuration.EntityId);
                var lastTask = configuration.LastEntity;

                // Also yields the timezone the instruction runs in, which fills both Timezone and
                // UtcOffset below.
                var gotNextConfiguration = IntervalConfiguration.TryGetNextOccurrence(configuration, out var instructionTimezone, out var nextOccurrence);

                // -1 in TaskId and NbOfAgents marks a configuration that has not produced a task
                // yet. Previous is set only when the last task's scheduled time is already past,
                // and Editable is true only while the target task still exists.
                var recurrentTask = new RecurrentTask
                {
                    TaskId = lastTask?.Id ?? -1,
                    Identifier = configuration.Identifier.ToString(),
                    Enabled = configuration.Enabled,

                    IntervalUnit = configuration.IntervalUnit,
                    EndDate = endDate,
                    Timezone = instructionTimezone,
                    UtcOffset = instructionTimezone.BaseUtcOffset,

                    Name = ManagerUtils.GetTaskScheduledName(process, configuration),
                    Interval = configuration.Interval,
                    StartDate = startDate,
                    Timeout = configuration.Timeout,
                    TimeoutUnit = configuration.TimeoutUnit,
                    Next = gotNextConfiguration && nextOccurrence.HasValue ? nextOccurrence : null,
                    Previous = lastTask != null && lastTask.DateScheduled < DateTime.UtcNow ? new DateTime?(lastTask.DateScheduled) : null,
                    NbOfAgents = lastTask != null ? lastTask.AssignedAgents.Count() : -1,
                    HasScope = configuration.GroupsGranted != null && configuration.GroupsGranted.Count > 0,
                    Editable = daoTask.Get(configuration.EntityId) != null,
                    Template = configuration.Template
                };

                list.Add(recurrentTask);
            }

            // Name ordering is applied here, in memory, to the rows already fetched, so in list
            // mode it orders only the current page.
            if (sidx == nameof(TaskPoco.Name))
            {
                list = (sord == "asc" ? list.OrderBy(x => x.Name) : list.OrderByDescending(x => x.Name)).ToList();
            }

            return PartialView("PartialView/PartialRecurrents", list);
        }

        [HttpGet]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult RecurringTasks(
            string filter = "0",
            string sidx = nameof(SchedulingConfiguration.StartDate),
            string sord = "asc",
            string configuration = "")
        {
            // These names are the sort keys the view offers, and sidx must match one of them for
            // the Name case in PartialRecurrents to apply.
            ViewData["sorters"] = new[] { nameof(TaskPoco.Name), nameof(SchedulingConfiguration.StartDate), nameof(SchedulingConfiguration.EndDate), "Status" };
            ViewData["filter"] = filter;
            ViewData["sidx"] = sidx;
            ViewData["sord"] = sord;

            // Set only when non-empty, so the view can tell whether a specific configuration was
            // requested.
            if (!string.IsNullOrEmpty(configuration))
            {
                ViewData["configuration"] = configuration;
            }

            return PartialView();
        }

        /// <summary>
        /// Returns four counts for interval task configurations: all (empty filter), enabled,
        /// disabled and ended. Each count is a separate query.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetRecurringTasksDetails()
        {
            var daoConfiguration = daoFactory.CreateDaoSchedulingConfiguration(Transaction);

            var total = daoConfiguration.CountIntervalConfigurations(EntityType.Task, string.Empty);
            var inEffects = daoConfiguration.CountIntervalConfigurations(EntityType.Task, "Enabled");
            var disabled = daoConfiguration.CountIntervalConfigurations(EntityType.Task, "Disabled");
            var terminated = daoConfiguration.CountIntervalConfigurations(EntityType.Task, "Ended");

            var res = new { total, inEffects, disabled, terminated };

            return new JsonNetResult(res, Formatting.None);
        }

        /// <summary>
        /// Cron counterpart of PartialRecurrents. Start and end dates are passed through unchanged
        /// rather than re-labelled as UTC, and the cron expression is shown in its short form.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult PartialScheduled(
            Guid? id = null,
            int start = 0, int size = 0, string filter = "0",
            string sidx = nameof(SchedulingConfiguration.StartDate), string sord = "asc")
        {
            IList<ScheduledTask> list = new List<ScheduledTask>();

            var daoTask = daoFactory.CreateDaoScheduledTask(Transaction);
            var daoConfiguration = daoFactory.CreateDaoSchedulingConfiguration(Transaction);

            IList<SchedulingCronConfiguration> configurations = null;

            // Same rule as in PartialRecurrents: a missing or empty Guid selects list mode.
            if (id == null || id == Guid.Empty)
            {
                configurations = daoConfiguration.GetCronConfigurations(EntityType.Task, start, size, filter, sidx, sord);
            }
            else
            {
                configurations = new List<SchedulingCronConfiguration>()
                {
                    daoConfiguration.Get(id.Value) as SchedulingCronConfiguration
                };
            }

            foreach (var configuration in configurations)
            {
                var lastTask = configuration.LastEntity;
                var process = daoTask.Get(configuration.EntityId);
                // Next is filled only when this call succeeds and actually returns an occurrence.
                var gotNextConfiguration = CronConfiguration.TryGetNextOccurrence(configuration, out var instructionTimezone, out var nextOccurrence);

                var scheduledTask = new ScheduledTask
                {
                    TaskId = lastTask != null ? lastTask.Id : -1,
                    Identifier = configuration.Identifier.ToString(),
                    Enabled = configuration.Enabled,
                    CronExpression = CronConfiguration.GetShortExpression(configuration.CronExpression),
                    Timezone = instructionTimezone,
                    StartDate = configuration.StartDate,
                    EndDate = configuration.EndDate,
                    Name = ManagerUtils.GetTaskScheduledName(process, configuration),
                    Timeout = configuration.Timeout,
                    TimeoutUnit = configuration.TimeoutUnit,
                    Next = gotNextConfiguration && nextOccurrence.HasValue ? new DateTime?(nextOccurrence.Value) : null,
                    Previous = lastTask != null && lastTask.DateScheduled < DateTime.UtcNow ? new DateTime?(lastTask.DateScheduled) : null,
                    NbOfAgents = lastTask != null ? lastTask.AssignedAgents.Count() : -1,
                    HasScope = configuration.GroupsGranted != null && configuration.GroupsGranted.Count > 0,
                    Editable = daoTask.Get(configuration.EntityId) != null,
                    Template = configuration.Template
                };
                list.Add(scheduledTask);
            }

            // As with recurrent rows, this sorts only the rows already loaded.
            if (sidx == nameof(TaskPoco.Name))
            {
                list = (sord == "asc" ? list.OrderBy(x => x.Name) : list.OrderByDescending(x => x.Name)).ToList();
            }

            return PartialView("PartialView/PartialScheduled", list);
        }

        [HttpGet]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult ScheduledTasks(
            string filter = "0",
            string sidx = nameof(SchedulingConfiguration.StartDate),
            string sord = "asc",
            string configuration = "")
        {
            // The same sorter set as RecurringTasks, so both tab views share one sorting scheme.
            ViewData["sorters"] = new[] { nameof(TaskPoco.Name), nameof(SchedulingConfiguration.StartDate), nameof(SchedulingConfiguration.EndDate), "Status" };
            ViewData["filter"] = filter;
            ViewData["sidx"] = sidx;
            ViewData["sord"] = sord;

            if (!string.IsNullOrEmpty(configuration))
            {
                ViewData["configuration"] = configuration;
            }

            return PartialView();
        }

        [HttpGet]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetScheduledTasksDetails()
        {
            // Same four counts as GetRecurringTasksDetails, taken over cron configurations.
            var daoConfiguration = daoFactory.CreateDaoSchedulingConfiguration(Transaction);

            var total = daoConfiguration.CountCronConfigurations(EntityType.Task, string.Empty);
            var inEffects = daoConfiguration.CountCronConfigurations(EntityType.Task, "Enabled");
            var disabled = daoConfiguration.CountCronConfigurations(EntityType.Task, "Disabled");
            var terminated = daoConfiguration.CountCronConfigurations(EntityType.Task, "Ended");

            var res = new { total, inEffects, disabled, terminated };

            return new JsonNetResult(res, Formatting.None);
        }

        /// <summary>
        /// Order matters: the configuration must exist, its running work must be stopped, then its
        /// tasks are detached and only then is it deleted. Each failed step throws a localized
        /// exception, and nothing later runs.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "recurrent_task_config")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void DeleteConfiguration(Guid identifier)
        {
            var daoConfiguration = daoFactory.CreateDaoSchedulingConfiguration(Transaction);
            var configuration = daoConfiguration.Get(identifier);
            if (configuration == null)
            {
                throw new LocalizedException("ScheduledTaskDelete_InvalidTaskInformation");
            }

            var daoScheduledTask = daoFactory.CreateDaoScheduledTask(Transaction);

            // A false result aborts before any task or configuration is changed.
            if (!StopPreviousScheduledTask(Transaction, configuration, true))
            {
                throw new LocalizedException("ScheduledTaskDeletion_UnableToStopPrevious");
            }

            var scheduledTasks = daoScheduledTask.GetAll(configuration);
            // Setting Configuration to null leaves no task pointing at the configuration when it
            // is removed below; the tasks themselves are kept.
            foreach (var scheduledTask in scheduledTasks)
            {
                scheduledTask.Configuration = null;
                daoScheduledTask.Update(scheduledTask);
            }

            if (!daoConfiguration.Delete(configuration))
            {
                throw new LocalizedException("ScheduledTaskDeletion_UnableToDelete");
            }
        }

        /// <summary>
        /// Returns false when the configuration is disabled or the scheduler will not start it.
        /// Otherwise it returns true and re-activates the tasks returned by GetAllForEnabling.
        /// </summary>
        private bool ResumeScheduledTask(DaoTransaction daoTransaction, SchedulingConfiguration configuration, bool newConfiguration = false)
        {
            if (!configuration.Enabled)
            {
                return false;
            }

            if (!_scheduler.StartConfiguration(configuration))
            {
                return false;
            }

            var daoScheduledTask = daoFactory.CreateDaoScheduledTask(daoTransaction);
            var tasks = daoScheduledTask.GetAllForEnabling(configuration);

            // With no tasks to enable, starting the configuration is enough, and no refresh is
            // registered.
            if (!tasks.Any())
            {
                return true;
            }

            foreach (var task in tasks)
            {
                // For an existing configuration, each task's state is recomputed from the current
                // UTC time. A brand-new configuration keeps the states its tasks already have.
                if (!newConfiguration)
                {
                    // Example: scheduled at 10:00, stop at 12:00, now 11:00 with one agent still
                    // running gives Running; with no agent running it gives Executed. If both
                    // times are past, the state is left as it was.
                    if (task.DateScheduled >= DateTime.UtcNow)
                    {
                        task.State = TaskPoco.TaskResponseState.Planified;
                    }
                    else if (task.DateStop >= DateTime.UtcNow)
                    {
                        task.State = task.AssignedAgents.Any(t => t.Running) ? TaskPoco.TaskResponseState.Running : TaskPoco.TaskResponseState.Executed;
                    }
                }

                // Clears the saved state, so nothing restores an older value over the one set
                // here.
                task.PreviousState = null;

                // A task still marked Disabled becomes Restarted and publishes a restart trigger
                // within the same transaction.
                if (task.State == TaskPoco.TaskResponseState.Disabled)
                {
                    task.State = TaskPoco.TaskResponseState.Restarted;
                    Publisher.CreateAndPerformTaskDataTrigger(task, null, daoTransaction, TriggerType.TaskRestart);
                }

                daoScheduledTask.Update(task);
            }

            // The refresh is attached to the commit event, so the async engine reloads scheduled
            // tasks only once these updates are committed; each successful call adds another
            // handler.
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshTasksList(Miletia.Async.EventArgs.TaskType.Scheduled);
            return true;
        }
    }
}
