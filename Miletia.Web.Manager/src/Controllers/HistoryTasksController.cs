/*
 * Serves the task history screens of the web manager as JSON grids. A shared builder turns paging
 * and filter arguments into an offset query, then maps each task into a row model. The row mapper
 * works out which actions the client may offer, first from the task state and user privileges,
 * then from the binary commands stored for the task. POST actions delete, stop or acknowledge a
 * task and ask the async engine to refresh its task and command lists. Detail endpoints list a
 * task's commands and agents and describe its publisher, meaning what created the task: a
 * scenario, a monitoring rule, a recurring task or a user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Miletia.Async.EventArgs;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Commands;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Scheduling.ReadOnly;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.UISettings;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Engine;

namespace Miletia.Web.Manager.Controllers
{
    public class HistoryTasksController : WebController
    {
        /// <summary>
        /// Base shape for the publisher of a task. Type tells the client which subclass fields are
        /// filled in; the generic fallback built by GetPublisherInfos carries only Type.
        /// </summary>
        public abstract class JsonHistoryTaskPublisher
        {
            public PublisherType Type { get; set; }
            public int Id { get; set; }
        }

        public class JsonHistoryTaskPublisherScenario : JsonHistoryTaskPublisher
        {
            public string Name { get; set; }
            public string Trigger { get; set; }
        }

        public class JsonHistoryTaskPublisherMonitoring : JsonHistoryTaskPublisher
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Carries only the inherited Type and Id; GetPublisherInfos fills Id from the scheduling
        /// configuration it finds.
        /// </summary>
        public class JsonHistoryTaskPublisherReccuringTask : JsonHistoryTaskPublisher
        {
        }

        public class JsonHistoryTaskPublisherUser : JsonHistoryTaskPublisher
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
        }

        public class JsonHistoryTaskCommand
        {
            public string Command { get; set; }
        }

        /// <summary>
        /// One row of the history grid, also reused as the single-task detail response. Running,
        /// Ended and Error are device counts, MachineCount is the number of targeted devices, and
        /// CanStopped, CanDeleted and IsReloadable drive the actions the client offers.
        /// </summary>
        public class JsonHistoryTaskModel
        {
            public int TaskId { get; set; }
            public DateTime DateScheduled { get; set; }
            public DateTime DateStop { get; set; }
            public string TaskName { get; set; }
            public string LocalizationKey { get; set; }
            public string[] LocalizationParams { get; set; }
            public string Planification { get; set; }
            public TaskPoco.TaskResponseState TaskState { get; set; }
            public int Running { get; set; }
            public int Ended { get; set; }
            public int Error { get; set; }
            public DateTime DateEnd { get; set; }
            public int MachineCount { get; set; }
            public bool Acknowledgement { get; set; }
            public bool CanStopped { get; set; }
            public bool CanDeleted { get; set; }
            public bool FullPrivileges { get; set; }
            public bool Hidden { get; set; }
            public bool IsReloadable { get; set; }
            public string NotificationSuccess { get; set; }
            public string NotificationFail { get; set; }
            public Guid? SchedulingConfigurationId { get; set; }
            public ScheduleType Scheduling { get; set; }
            public String MachineName { get; set; }
            public JsonHistoryTaskPublisher Publisher { get; set; }
        }

        #region Tasks View

        /// <summary>
        /// Has no view of its own; it sends the request on to History.
        /// </summary>
        [HttpGet]
        public ActionResult Tasks()
        {
            return RedirectToAction("History");
        }

        [HttpGet]
        public ActionResult History()
        {
            ViewData["LightMode"] = false;
            return PartialView();
        }

        /// <summary>
        /// Renders the same History view as History(), with LightMode set to true so the view can
        /// ask for the light grid.
        /// </summary>
        [HttpGet]
        public ActionResult HistoryLight()
        {
            ViewData["LightMode"] = true;
            return PartialView("History");
        }

        /// <summary>
        /// Shared by GetHistory and GetHistoryLight. Page is 1-based: page 3 with 20 rows gives
        /// Offset 40, so page 0 would give a negative offset. lightMode is passed straight to the
        /// task query.
        /// </summary>
        private JsonGrid BuildTaskHistoryGridContent(int page, int rows, string sidx, string sord, string filters, bool lightMode = false)
        {
            // Reads only, so the transaction is marked read-only before any DAO is created from
            // it.
            Transaction.IsReadOnly = true;
            var daoTask = daoFactory.CreateDaoTask(Transaction);
            var gridFilters = GetGridFilters(filters);
            var gridParams = new GridParameters
            {
                Offset = rows * (page - 1),
                Size = rows,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new GridFilters[] { gridFilters }
            };
            // numberOfTasks is the total matching count across all pages, not the number of rows
            // returned, and it drives both the records field and the page count.
            var tasks = daoTask.GetAllTasks(lightMode, LoggedUser, gridParams, out var numberOfTasks, types: ExcludeAndroidAgents);
            // When nothing matches, mapping is skipped and an empty row list is returned.
            var history = numberOfTasks > 0 ? FormatTaskForJQGrid(tasks, LoggedUser) : new List<JsonHistoryTaskModel>();
            // Example: 45 matches at 20 rows gives ceil(2.25) = 3 pages. Zero matches still
            // reports 1 page, and rows of 0 reports 0 pages, which also avoids dividing by zero.
            var totalPage = rows > 0 ? (numberOfTasks == 0 ? 1 : (int)Math.Ceiling((float)numberOfTasks / rows)) : 0;            
            return new JsonGrid()
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = numberOfTasks.ToString(CultureInfo.InvariantCulture),
                total = totalPage,
                rows = history
            };
        }

        [HttpGet]
        public JsonResult GetHistoryLight(int page, int rows, string sidx, string sord, string filters)
        {
            // Saves the chosen page size under the light-grid paging setting, separate from the
            // one GetHistory saves.
            ManagerUtils.UpdateUserUISettings(LoggedUser, UserPagingConfiguration.TaskHistoryGlobal, rows);
            var task = BuildTaskHistoryGridContent(page, rows, sidx, sord, filters, true);

            return Json(task, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the rows one task at a time. For every task it runs one device-name lookup and,
        /// through SetContextualActionsParameters, one command query, so the cost grows with the
        /// page size.
        /// </summary>
        private IList<JsonHistoryTaskModel> FormatTaskForJQGrid(IList<TaskModel> tasks, UserPoco user)
        {
            IList<JsonHistoryTaskModel> jsonTasks = new List<JsonHistoryTaskModel>();
            DaoTask daoTask = this.daoFactory.CreateDaoTask(this.Transaction, null);
            foreach (var task in tasks)
            {
                // && binds tighter than ||, so full privileges come from super-admin alone, or
                // from all-group rights together with HasUnassigned. The value 1 means full
                // privileges; -1 means limited.
                int privileges = ManagerCommon.IsSuperAdmin(user) || ManagerCommon.hasAllGroupRights(user) && user.HasUnassigned ? 1 : -1;
                JsonHistoryTaskModel jsonTask = new JsonHistoryTaskModel
                {
                    MachineName = daoTask.GetDeviceName(task.Id),
                    TaskId = task.Id,
                    DateScheduled = DateTime.SpecifyKind(task.DateScheduled, DateTimeKind.Utc),
                    DateStop = DateTime.SpecifyKind(task.DateStop, DateTimeKind.Utc),
                    DateEnd = DateTime.SpecifyKind(task.DateEnd, DateTimeKind.Utc),
                    TaskName = task.Name,
                    LocalizationKey = task.LocalizedName,
                    LocalizationParams = task.LocalizedName == "SetNamedTaskToObsolete" ? new[] {task.Name} : new string[0],
                    Planification = null,
                    TaskState = task.State,
                    MachineCount = task.DevicesCount,
                    Acknowledgement = task.Acknowledgement,
                    Hidden = task.Hidden,
                    IsReloadable = privileges == 1,
                    FullPrivileges = privileges == 1,
                    SchedulingConfigurationId = task.ScheduledConfigurationIdentifier,
                    Scheduling = ScheduleType.Immediat,
                    Ended = task.DevicesEnded,
                    Error = task.DevicesError,
                    Running = task.DevicesRunning
                };

                // Scheduling starts as Immediat and takes the stored schedule type only when a
                // non-empty configuration id exists.
                if (jsonTask.SchedulingConfigurationId != null && jsonTask.SchedulingConfigurationId != Guid.Empty)
                {
                    jsonTask.Scheduling = task.ScheduledConfigurationType;
                }

                // CanStopped and CanDeleted start false. States not listed here, and the Running
                // case for deletion, leave them false. A DateEnd equal to DateTime.MinValue means
                // no end has been recorded.
                switch (task.State)
                {
                    case TaskPoco.TaskResponseState.Ended:
                        // An ended task stays stoppable while some devices are unfinished.
                        // Example: 3 of 5 devices ended and no DateEnd gives true; 5 of 5 gives
                        // false.
                        jsonTask.CanStopped = (task.DateEnd == DateTime.MinValue) && (jsonTask.Ended < jsonTask.MachineCount);
                        jsonTask.CanDeleted = false;
                        break;
                    case TaskPoco.TaskResponseState.Running:
                        jsonTask.CanStopped = (task.DateEnd == DateTime.MinValue);
                        break;
                    case TaskPoco.TaskResponseState.Pending:
                    case TaskPoco.TaskResponseState.Stopped:
                    case TaskPoco.TaskResponseState.OutOfSchedulingWindow:
                        jsonTask.CanStopped = (task.DateEnd == DateTime.MinValue);
                        // A pending, stopped or out-of-window task can be deleted only if no
                        // device has ended or is running.
                        jsonTask.CanDeleted = (jsonTask.Ended == 0 && jsonTask.Running == 0);
                        break;
                    case TaskPoco.TaskResponseState.NotifyEndWithError:
                        jsonTask.CanStopped = (task.DateEnd == DateTime.MinValue);
                        jsonTask.CanDeleted = false;
                        break;
                }

                // Runs after the state switch, so the command checks can only turn the flags off.
                SetContextualActionsParameters(jsonTask, task, privileges);

                jsonTasks.Add(jsonTask);
            }

            return jsonTasks;
        }

        /// <summary>
        /// Starts IsReloadable from the privilege value, then looks at every binary command of the
        /// task. Any matching command clears flags, and nothing here sets a flag back to true.
        /// </summary>
        private void SetContextualActionsParameters(JsonHistoryTaskModel jsonHistoryTaskModel, TaskModel task, int privileges)
        {
            jsonHistoryTaskModel.IsReloadable = privileges == 1;

            foreach (var command in daoFactory.CreateDaoCommand(Transaction).GetAllBinaryCommandsForTask(task.Id))
            {
                try
                {
                    ICommand<IModelCommand> daoCommand = command.BinaryCommand;
                    // These command types make the task non-reloadable. continue skips the VNC
                    // check below for this command only; the loop still goes on to the next
                    // command.
                    if (daoCommand is ImagingCommand
                        || daoCommand is ConfigurationConnectionCommand
                        || daoCommand is PlayTemplateCommand
                        || daoCommand is MoveGroupCommand
                        || daoCommand is MailSendCommand
                        || daoCommand is LogNotificationSystemCommand
                        || daoCommand is DeployRuleCommand)
                    {
                        jsonHistoryTaskModel.IsReloadable = false;
                        continue;
                    }

                    // A VNC proxy task also loses delete and stop, not only reload.
                    if (daoCommand is VncProxyCommand)
                    {
                        jsonHistoryTaskModel.IsReloadable = false;
                        jsonHistoryTaskModel.CanDeleted = false;
                        jsonHistoryTaskModel.CanStopped = false;
                    }
                }
                catch (NHibernate.Type.SerializationException exception)
                {

                    _logger.Warn($"Unable to deserialize binary command of type {command.CommandType}", exception.Message);
                    jsonHistoryTaskModel.IsReloadable = false;
                    jsonHistoryTaskModel.CanDeleted = false;
                    jsonHistoryTaskModel.CanStopped = false;
                }
            }
        }

        [HttpGet]
        public JsonResult GetHistory(int page, int rows, string sidx, string sord, string filters)
        {
            // Saves the page size under the full-history paging setting, then builds the grid in
            // non-light mode.
            Miletia.Common.Manager.ManagerUtils.UpdateUserUISettings(LoggedUser, Miletia.Manager.Common.UISettings.UserPagingConfiguration.TaskHistory, rows);

            var tasks = this.BuildTaskHistoryGridContent(page, rows, sidx, sord, filters);

            return Json(tasks, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config")]
        public ActionResult DeleteTask(int id)
        {
            var daoTask = daoFactory.CreateDaoTask(Transaction);
            var task = daoTask.Get(id);
            if (task == null)
            {
                return HttpNotFound();
            }

            var recurrentTask = task as TaskRecurrentPoco;
            if (recurrentTask != null && recurrentTask.Configuration != null)
            {
                return Json(false);
            }

            // Pending and Stopped tasks may be deleted. Running ones may be deleted only when no
            // assigned agent is still running. Every other state is refused.
            switch (task.State)
            {
                case TaskPoco.TaskResponseState.Pending:
                case TaskPoco.TaskResponseState.Stopped:
                    break;
                case TaskPoco.TaskResponseState.Running:
                    if (task.AssignedAgents.Any(x => x.Running))
                    {
                        return Json(false);
                    }
                    break;
                default:
                    return Json(false);
            }

            daoTask.DeleteWithChilds(task, Transaction);
            // The refresh is deferred until the transaction commits, so the async engine reloads
            // lists that no longer contain the deleted task.
            Transaction.TransactionCommitted += (() =>
            {
                _asyncEngine.RefreshTasksList(TaskType.Command);
                _asyncEngine.RefreshCommandsList();
            });

            return Json(true);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config")]
        public JsonResult StopTask(int id, bool stopOnly = false)
        {
            var retour = Json(true);
            var daoFactory = new DaoFactory();
            var daoTask = daoFactory.CreateDaoTask(Transaction, null);
            var task = daoTask.Get(id);

            var isRunning = task.State == TaskPoco.TaskResponseState.Running;
            // Tasks that are finished and not running skip the state change and the refresh, but
            // are still saved below.
            if (!task.IsFinished() || isRunning)
            {
                if (isRunning && !stopOnly)
                {
                    var processEngine = new TaskProcessEngine();
                    processEngine.UpdateTaskState(task, Transaction, null, true);
                }
                else
                {
                    task.State = TaskPoco.TaskResponseState.Stopped;
                    // Publishes with PublisherType.Monitoring and id 0.
                    Miletia.SchedulingEngine.Publisher.CreateAndPerformTaskDataTrigger(task, null, Transaction, TriggerType.TaskStateChange, false, PublisherType.Monitoring, 0);                    
                }
                _asyncEngine.RefreshTasksList(TaskType.Command);
                _asyncEngine.RefreshCommandsList();
            }
            // Runs whether or not the state was changed above.
            daoTask.SaveOrUpdate(task);
            return retour;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config")]
        public void AckTask(int id)
        {
            var daoFactory = new DaoFactory();
            var daoTask = daoFactory.CreateDaoTask(Transaction, null);
            var task = daoTask.Get(id);
            if (task != null && task.IsFinished())
            {
                task.Acknowledgement = true;
                daoTask.SaveOrUpdate(task);
                _asyncEngine.RefreshTasksList(TaskType.Command);
                _asyncEngine.RefreshCommandsList();
            }
        }
        #endregion
        [HttpGet]
        public JsonResult GetHistoryListCommands(int page, int rows, string sidx, string sord, int taskId)
        {
            var daoFactory = new DaoFactory();
            var daoTask = daoFactory.CreateDaoTask(Transaction, null);
            var task = daoTask.Get(taskId);

            IList<JsonHistoryTaskCommand> jsonTaskCommands = new List<JsonHistoryTaskCommand>();

            foreach (CommandPoco command in task.Commands)
            {
                var technicalCommand = command.BinaryCommand;
                var jsonTaskCommand = new JsonHistoryTaskCommand
                {
                    Command = technicalCommand is PluginCommand ? technicalCommand.CommandName : Localization.Instance[technicalCommand.GetType().Name]
                };

                jsonTaskCommands.Add(jsonTaskCommand);
            }

            var jsonGrid = new JsonGrid
            {
                page = page.ToString(),
                records = jsonTaskCommands.Count.ToString(),
                total = jsonTaskCommands.Count,
                rows = jsonTaskCommands
            };

            return Json(jsonGrid, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetHistoryListAgents(int page, int rows, string sidx, string sord, string filters, int taskId)
        {
            // Here DefaultReadOnly is set, where the history grid builder sets IsReadOnly.
            Transaction.DefaultReadOnly = true;
            var task = daoFactory.CreateDaoTask(Transaction).Get(taskId);

            if (task == null)
            {
                // A missing task is an exception here, rather than the 404 that DeleteTask
                // returns.
                throw new NHibernate.ObjectNotFoundException(taskId, typeof(TaskPoco));
            }
            var gridFilters = GetGridFilters(filters);
            var gridParams = new GridParameters
            {
                Offset = rows * (page - 1),
                Size = rows,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new GridFilters[] { gridFilters }
            };

            // The agent query applies the paging and filters itself and reports the total match
            // count through numberOfResults.
            var agentsInfo = daoFactory.CreateDaoTaskManager(Transaction).GetAgentInfos(task, LoggedUser, gridParams, out var numberOfResults);

            // Same page math as the history grid: the total is rounded up, zero results report 1
            // page, and zero rows per page reports 0 pages.
            var totalPage = rows > 0 ? (numberOfResults == 0 ? 1 : (int)Math.Ceiling((float)numberOfResults / rows)) : 0;
            var jsonGrid = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = numberOfResults.ToString(CultureInfo.InvariantCulture),
                total = totalPage,
                rows = agentsInfo
            };

            return Json(jsonGrid, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult GetInfoTaskDetails(int taskId)
        {
            var daoFactory = new DaoFactory();
            Transaction.IsReadOnly = true;
            var task = daoFactory.CreateDaoTask(Transaction).Get(taskId);

            var historyTask = new JsonHistoryTaskModel
            {
                TaskName = task.Name,
                LocalizationKey = task.LocalizedName,
                LocalizationParams = new string[0],
                DateScheduled = DateTime.SpecifyKind(task.DateScheduled, DateTimeKind.Utc),
                DateEnd = DateTime.SpecifyKind(task.DateEnd, DateTimeKind.Utc),
                DateStop = DateTime.SpecifyKind(task.DateStop, DateTimeKind.Utc),
                TaskState = task.State,
                NotificationSuccess = (task.GroupNotification != null) ? Localization.Instance["Common_Yes"] : Localization.Instance["Common_No"],
                Publisher = GetPublisherInfos(task)
            };
            // Schedule fields are filled only for scheduled tasks that have a configuration. Cron
            // and interval configurations map to their schedule type; any other configuration
            // keeps the enum default.
            if (task is ScheduledTaskPoco)
            {
                ScheduledTaskPoco sTask = task as ScheduledTaskPoco;
                if (sTask.Configuration != null)
                {
                    historyTask.SchedulingConfigurationId = sTask.Configuration.Identifier;
                    if (sTask.Configuration is SchedulingCronConfiguration)
                    {
                        historyTask.Scheduling = ScheduleType.Cron;
                    } else if (sTask.Configuration is SchedulingIntervalConfiguration)
                    {
                        historyTask.Scheduling = ScheduleType.Interval;
                    }
                }
            }

            return Json(historyTask, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Looks up the entity named by PublisherId according to PublisherType. If the lookup finds
        /// nothing, break falls through to the generic NotSet result at the end, so the caller
        /// always receives a publisher object.
        /// </summary>
        private JsonHistoryTaskPublisher GetPublisherInfos(TaskPoco task)
        {
            switch (task.PublisherType)
            {
                case PublisherType.Scenario:
                    var scenario = daoFactory.CreateDaoRecipe(Transaction).Get(task.PublisherId);
                    if (scenario != null)
                    {
                        // The scenario's trigger setting is cast to TriggerType, and its stored
                        // name becomes part of the localization key, after the
                        // "AutoPolicies_Trigger_" prefix.
                        var trigger = (TriggerType)scenario.TriggerSetting.TypeTrigActSetting;
                        return new JsonHistoryTaskPublisherScenario()
                        {
                            Name = scenario.Name,
                            Id = scenario.Id,
                            Trigger = Localization.Instance["AutoPolicies_Trigger_" + trigger.StoredName()],
                            Type = PublisherType.Scenario
                        };
                    }
                    break;
                case PublisherType.Monitoring:
                    var monitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction).Get(task.PublisherId);
                    if (monitoringRule != null)
                    {
                        return new JsonHistoryTaskPublisherMonitoring()
                        {
                            Type = PublisherType.Monitoring,
                            Name = monitoringRule.Name,
                            Id = monitoringRule.Id
                        };
                    }
                    break;
                case PublisherType.RecurrentTask:
                    var reccuringTask = daoFactory.CreateDaoSchedulingConfiguration(Transaction).Get(task.PublisherId);
                    if (reccuringTask != null)
                    {
                        return new JsonHistoryTaskPublisherReccuringTask()
                        {
                            Type = PublisherType.RecurrentTask,
                            Id = reccuringTask.Id
                        };
                    }
                    break;
                case PublisherType.User:
                    UserPoco user = _daoUser.Get(task.PublisherId);
                    if (user != null)
                    {
                        return new JsonHistoryTaskPublisherUser()
                        {
                           Email =  user.Email,
                           FirstName = user.Firstname,
                           LastName = user.Lastname,
                           Id = user.Id,
                           Type = PublisherType.User
                        };
                    }
                    break;
                // Web UI tasks get the user-shaped publisher with only Type set; there is no user
                // to look up.
                case PublisherType.Webui:
                    return new JsonHistoryTaskPublisherUser()
                    {
                        Type = PublisherType.Webui
                    };
                case PublisherType.NotSet:
                // ManualTriggerAssets is reported to the client as NotSet.
                case PublisherType.ManualTriggerAssets:
                    return new JsonHistoryTaskPublisherUser()
                    {
                        Type = PublisherType.NotSet
                    };
            }
            return new JsonHistoryTaskPublisherUser()
            {
                Type = PublisherType.NotSet
            };
        }

    }
}
