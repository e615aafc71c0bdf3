/*
 * Serves the task screens of the web manager and publishes the session's current task to agents.
 * It lists scheduled and unscheduled tasks, shows responses per agent, exports the task list, and
 * reloads an existing task or its devices into the user's DataSession. Each Publish* endpoint
 * follows the same path. It deserializes a PublishedTaskInfo, normalizes it in PrepareTaskInfo and
 * resolves the target agents from the session selection, the current grid view or a group
 * selection. The private Publish then checks monitoring-rule scope and hands a clone of the task
 * to a background thread running PublishTask. GetData and GetReportingQuery are overrides that
 * read the two private fields. The JSON results are Combo or Tuple objects whose first item is the
 * success flag.
 */
#region

    using NHibernate;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using Microsoft.Security.Application;
    using Newtonsoft.Json;
    using Miletia.Common.Command;
    using Miletia.Common.Commands.Common;
    using Miletia.Common.Commands.Monitoring;
    using Miletia.Common.Logging;
    using Miletia.Common.Models;
    using Miletia.Common.Models.Common;
    using Miletia.Common.ThreadUtils;
    using Miletia.Common.Utils;
    using Miletia.Common.Web;
    using Miletia.Controllers.Web.Common;
    using Miletia.Dao;
    using Miletia.Dao.Grids;
    using Miletia.Dao.Repository;
    using Miletia.Dao.Repository.Groups;
    using Miletia.Dao.Repository.Tasks;
    using Miletia.Dao.Repository.WebManager;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Groups;
    using Miletia.Manager.Common.Domain.Monitoring;
    using Miletia.Manager.Common.Domain.Tasks;
    using Miletia.Manager.Common.Domain.WebManager;
    using Miletia.Manager.Common.Utils;
    using Miletia.ReportingEngine;
    using Miletia.ReportingEngine.Builders;
    using Miletia.ReportingEngine.Grid;
    using Miletia.ReportingEngine.Groups;
    using Miletia.ReportingEngine.Query;
    using Miletia.ReportingEngine.Query.Filters;
    using Miletia.SchedulingEngine;
    using Miletia.SchedulingEngine.Configuration;
    using Miletia.SchedulingEngine.Models;
    using Miletia.Manager.PluginsEngine;
    using System.Collections;
    using GroupFilter = Miletia.ReportingEngine.Groups.GroupFilter;
    using DomainGroupFilter = Miletia.Manager.Common.Domain.Groups.GroupFilter;

    #endregion

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Responses are cached for one second per distinct parameter set. Every action that must
    /// always be fresh overrides this with NoStore and a zero duration.
    /// </summary>
    [OutputCache(Duration = 1, VaryByParam = "*")]
    public class TasksController : WebController
    {
        /// <summary>
        /// Describes one monitoring rule whose granted groups do not cover every target group.
        /// CheckMonitoringRulesScope fills ScopeError with the ids of the groups the rule does not
        /// grant. Publish then sets DevicesError to the number of target agents that sit in those
        /// groups or have no group at all.
        /// </summary>
        public class MonitoringScope
        {
            public int RuleId { get; set; }
            public string RuleName { get; set; }
            public int[] ScopeError { get; set; }
            public int DevicesError { get; set; }
        }

        /// <summary>
        /// Plain data holder pairing a group id with its display name.
        /// </summary>
        public class GroupInfo
        {
            public int GroupId { set; get; }
            public string GroupName { set; get; }
        }

        /// <summary>
        /// Plain data holder pairing an agent identifier with a group id.
        /// </summary>
        public class AgentGroupInfo
        {
            public Guid AgentIdentifier { set; get; }
            public int GroupId { set; get; }
        }

        /// <summary>
        /// When true, GetData narrows the response query with KeepOnlyTasksLightExport and drops
        /// removed agents.
        /// </summary>
        private bool _quickExportLight;
        /// <summary>
        /// Returned unchanged by the GetReportingQuery override, together with the fixed name
        /// "Tasks List".
        /// </summary>
        private ReportingQuery _quickExportReportingQuery;

        /// <summary>
        /// TasksQueue and TasksLegend only render their partial views. The data is loaded by the
        /// actions below.
        /// </summary>
        [HttpGet]
        public ActionResult TasksQueue()
        {
            return PartialView();
        }

        [HttpGet]
        public ActionResult TasksLegend()
        {
            return PartialView();
        }

        /// <summary>
        /// TasksScheduled and TasksNotScheduled both put their list under the "TasksQueue" ViewData
        /// key, so their views read it the same way.
        /// </summary>
        [HttpGet]
        public ActionResult TasksScheduled()
        {
            var list = daoFactory.CreateDaoTask(Transaction).GetAllScheduled();
            ViewData.Add("TasksQueue", list);
            return PartialView();
        }

        [HttpGet]
        public ActionResult TasksNotScheduled()
        {
            var list = daoFactory.CreateDaoTask(Transaction).GetAllNotScheduled();
            ViewData.Add("TasksQueue", list);
            return PartialView();
        }

        /// <summary>
        /// Returns the partial view of the publisher popup
        /// </summary>
        /// <param name="queryId"> Current query Id, meaning the query in which the user was before opening the publisher</param>
        /// <param name="groupId">Current group Id, meaning the group in wich the user was before opening the publisher</param>
        /// <param name="filters">Current filters</param>
        /// <param name="propvalues">Current group filters</param>
        /// <returns>Partial view Task/TasksPublisherDialog.cshtml</returns>
        [HttpGet]
        public ActionResult PublisherDialog(int queryId, int groupId, string[] filters, string[] propvalues)
        {
            // Getting Selected devices count
            ViewData["SelectedDevicesCount"] = DataSession.SelectedAgents.Count;

            // Current Task informations
            var task = GetCurrentTaskWeb();
            // The targets are resolved only for their count. The publisher dialog shows how many
            // devices the current view would reach, next to the count of selected devices.
            var currentTargets = GetCurrentViewTargets(queryId, groupId, filters, propvalues);
            ViewData["ViewDevicesCount"] = currentTargets.Count;

            #region TaskName

            // Computing task name displayed
            string taskName = null;
            // The displayed name is chosen in order of precedence: template name, then localized
            // name, then raw name, then the default label. For example, with no template, an empty
            // LocalizedName and Name "Deploy", the dialog shows "Deploy".
            if (task.TemplateSource != null)
            {
                taskName = task.TemplateSource.Name;
            }
            if (taskName == null && !string.IsNullOrWhiteSpace(task.LocalizedName))
            {
                taskName = Localization.Instance[task.LocalizedName];
            }
            if (taskName == null && !string.IsNullOrWhiteSpace(task.Name))
            {
                taskName = task.Name;
            }
            if (taskName == null)
            {
                taskName = Localization.Instance["PublishTask_DefaultName"];
            }

            // The name can come from user-entered task names, so it is HTML-encoded before the
            // view writes it.
            ViewData["TaskName"] = Encoder.HtmlEncode(taskName);

            #endregion TaskName

            return PartialView();
        }

        /// <summary>
        /// Reload a task to the publish in the user's queue from a existing task 
        /// </summary>
        /// <param name="taskId">Task to reload</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config")]
        public void ReloadTaskToCommandQueue(int taskId)
        {
            // Builds a fresh TaskPoco holding copies of the stored task's commands and makes it
            // the session's current task, so the stored task itself is never edited.
            var taskToReload = daoFactory.CreateDaoTask(Transaction).Get(taskId);

            // TemplateSource is cleared so the reloaded task is no longer tied to a template.
            // PublisherDialog therefore falls back to the localized or raw name.
            var newTask = new TaskPoco();
            CloneTask(taskToReload, newTask);
            newTask.TemplateSource = null;

            // A single-command, single-agent task whose name contains that agent's machine name
            // gets an empty name. For example, "Reboot PC-01" assigned to PC-01 becomes "", so the
            // default name is used on the next publish. The [0] index is only reached when Count
            // is 1, because of short-circuiting.
            if (taskToReload.Commands.Count == 1 && taskToReload.AssignedAgents.Count == 1 && taskToReload.Name.Contains(taskToReload.AssignedAgents[0].Agent.MachineName))
            {
                newTask.Name = "";
            }
            else
            {
                newTask.Name = taskToReload.Name;
            }

            // Replaces whatever task the user was composing. Resetting TemplateChanged marks the
            // reloaded task as not edited.
            DataSession.CurrentTaskWeb = newTask;
            DataSession.TemplateChanged = false;
        }

        /// <summary>
        /// Reload a task to the publish in the user's queue from a existing task for selected devices errors or NotToke only
        /// </summary>
        /// <param name="taskId">Task to reload</param>
        /// <param name="selection">Kind of reload 'all' 'errors' 'noPlay', else no device</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config")]
        public void ReloadDevices(int taskId, string selection)
        {
            // Rebuilds the session device selection from a stored task. "all" takes every assigned
            // agent. "errors" and "noPlay" take agents with a response in an error or not-taken
            // state. Every branch keeps only enrolled, non-removed agents. Distinct is needed
            // because an agent has one response per command and would otherwise appear once per
            // command.
            var task = daoFactory.CreateDaoTask(Transaction).Get(taskId);
            Guid[] targets = null;
            switch (selection)
            {
                case "all":
                    targets = task.AssignedAgents.Where(x => x.Agent.EnrollementState == EnrollementState.Enrolled && !x.Agent.Removed).Select(x => x.Agent.AgentIdentifier).ToArray();
                    break;
                case "errors":
                    targets = task.Commands.SelectMany(x => x.Responses.Where(r => r.ResponseState.IsErrorState() && r.TaskAssigned.Agent.EnrollementState == EnrollementState.Enrolled && !r.TaskAssigned.Agent.Removed).Select(r => r.TaskAssigned.Agent.AgentIdentifier)).Distinct().ToArray();
                    break;
                case "noPlay":
                    targets = task.Commands.SelectMany(x => x.Responses.Where(r => r.ResponseState.IsNotTaken() && r.TaskAssigned.Agent.EnrollementState == EnrollementState.Enrolled && !r.TaskAssigned.Agent.Removed).Select(r => r.TaskAssigned.Agent.AgentIdentifier)).Distinct().ToArray();
                    break;
                default:
                    break;
            }
            // The selection is cleared before any targets are added. An unknown selection value
            // leaves targets null and so leaves the user with no selected devices.
            DataSession.ClearSelectedAgents();
            if (targets != null)
            {
                foreach (var id in targets)
                {
                    DataSession.AddSelectedAgent(id);
                }
            }
        }

        /// <summary>
        /// Exports the whole filtered and sorted task list. Offset and Size are null, so no paging
        /// applies. The transaction is marked read-only because the export only reads.
        /// </summary>
        [NotPluginMenuMethod]
        [HttpGet]
        [Authorize(Roles = "reporting_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult TasksQuickExport(string format, string sidx, string sord, string filters, bool lightMode = false)
        {
            Transaction.IsReadOnly = true;
            var gridFilters = GetGridFilters(filters);

            var gridParam = new GridParameters
            {
                Offset = null,
                Size = null,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new[] { gridFilters },
            };

            var daoTask = daoFactory.CreateDaoTask(Transaction);
            var fileName = LoggedUser.Login + "_Tasks";
            // Each row is an object array whose positions must match the column headers built
            // below, in the same order. If a row value is added or moved without its header, the
            // export columns shift.
            var data = new List<object>(daoTask.GetAllTasks(lightMode, LoggedUser, gridParam, null, null, ExcludeAndroidAgents).Select(x => new object[] { x.DateScheduled, x.DateEnd, x.ScheduledConfigurationType, LocalizeTaskName(daoTask, x.Name, x.LocalizedName), x.DevicesCount, x.State, x.DevicesRunning, x.DevicesEnded, x.DevicesWaiting, x.DevicesError, x.Acknowledgement }).ToList());

            var display = new List<QueryProperty>
            {
                new QueryProperty(Localization.Instance["QuickReports_Tasks_DateScheduled"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_DateEnd"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Publication"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Name"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_DevicesCount"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_State"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Running"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Ended"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Remaining"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Error"],false),
                new QueryProperty(Localization.Instance["QuickReports_Tasks_Acknowledged"],false),
            };
            return FinalizeExport(data, display, format, fileName, false);
        }

        /// <summary>
        /// Supplies the reporting query and display name used by the base export machinery.
        /// </summary>
        protected override ReportingQuery GetReportingQuery(out string name)
        {
            name = "Tasks List";
            return _quickExportReportingQuery;
        }

        protected override void ExtendsReportingExportFormatter(ReportingExportFormatter reportingFormatter)
        {
            // The "Recurrent" column holds an int. It is rendered "False" for 0 and "True" for any
            // other value, so a boxed value that is not an int would fail the cast.
            reportingFormatter.AddFormatter("Recurrent", new TypeFormatter((o, info) => (int)o == 0 ? "False" : "True"));

            if (reportingFormatter.ExportType == ExportType.Html)
            {
                // Only HTML exports render response states by their enum name. Other export types
                // keep the default formatting.
                reportingFormatter.AddFormatter(typeof(TaskPoco.TaskResponseState), new TypeFormatter((o, info) => ((TaskPoco.TaskResponseState)o).ToString()));
            }
        }

        /// <summary>
        /// Builds the command-response query behind the reporting grid. It limits the query to the
        /// user's scope, optionally applies the light-export restriction, translates grid filters
        /// and sets a single sort order. The caller executes the returned builder.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        protected override IQueryBuilder GetData(ReportingQuery reportingQuery, string sidx, string sord, string[] filters, string[] propvalues, int groupId = -1)
        {
            var gridAdapter = new GridAdapter();
            var reportManager = new QueryBuilderCommandResponse(Transaction.Session, reportingQuery);
            LimitQueryToUserScope(reportManager, LoggedUser, false);

            if (_quickExportLight)
            {
                reportManager.ExecuteInternalMethod(new Action<IQueryOver<CommandResponsePoco, CommandResponsePoco>>(Miletia.Dao.Utils.QueryUtils.KeepOnlyTasksLightExport<CommandResponsePoco>));
                // The null agent variable only serves as an alias in the QueryOver expression
                // below and is never assigned.
                AgentPoco agent = null;
                reportManager.ExecuteInternalMethod(query =>
                    {
                        query.WhereNot(() => agent.Removed);
                    });
            }

            var gridFilters = gridAdapter.ExtractGridFilters(filters);
            if (gridFilters != null)
            {
                foreach (var filter in gridFilters.Filters)
                {
                    // Grid column names are remapped to paths on the response entity before the
                    // filter is built.
                    filter.Property = UpdateProperty(filter.Property);
                    // The grid sends booleans as "true" or "false", but the query compares against
                    // 1 and 0, so they are rewritten. The recurrent-task type name is also turned
                    // into "1".
                    switch (filter.Value)
                    {
                        case "false":
                            filter.Value = "0";
                            break;
                        case "true":
                            filter.Value = "1";
                            break;
                        /*
                         * We can not rewrite the helper method : `RecurrentTaskExtension.IsRecurrent ()` so that it would work with a simple linq to SQL expression : "!= null"
                         * By mapping the table, we could work this out, we would have to change the whole taskList and reportings (right now there is no way of getting to the discriminant column).
                         * This would be a huge maintenance debt, so we go with the hacky way.
                         */
                        case "Miletia.Manager.Common.Domain.Tasks.TaskRecurrentPoco, Miletia.Manager.Common.Domain":
                            filter.Value = "1";
                            break;
                    }
                }

                var queryFilter = gridAdapter.ExtractQueryFilter(gridFilters);
                reportManager.AddFilter(queryFilter);
            }

            // sidx may hold a comma-separated list, and only its last entry is used. For example,
            // "State, DateScheduled" becomes "DateScheduled", which UpdateProperty turns into
            // "TaskAssigned.Task.DateScheduled".
            if (sidx != string.Empty)
            {
                sidx = sidx.Split(',').Last().Trim();
                if (sidx != string.Empty)
                {
                    // Any sord other than exactly "asc" gives a descending order.
                    var order = sord.Equals("asc") ? QueryOrder.Type.Ascending : QueryOrder.Type.Descending;
                    var orderQuery = new QueryOrder
                        {
                            Property = UpdateProperty(sidx),
                            OrderType = order
                        };

                    reportManager.SetOrders(orderQuery);
                }
            }

            return reportManager;
        }

        /// <summary>
        /// Maps the three task-level grid columns onto their path through TaskAssigned.Task. Any
        /// other property name is returned unchanged.
        /// </summary>
        private string UpdateProperty(string property)
        {
            var result = property;
            switch (property)
            {
                case "Id":
                    result = "TaskAssigned.Task.Id";
                    break;
                case "Acknowledgement":
                    result = "TaskAssigned.Task.Acknowledgement";
                    break;
                case "DateScheduled":
                    result = "TaskAssigned.Task.DateScheduled";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Clone a task
        /// </summary>
        /// <param name="taskToReload">Task to clone</param>
        /// <param name="newTask">Clone of the taskToClone</param>
        private void CloneTask(TaskPoco taskToReload, TaskPoco newTask)
        {
            // Copies commands from the source task into newTask. newTask keeps its own other
            // state, and names and targets are left to the caller.
            foreach (CommandPoco command in taskToReload.Commands)
            {
                // We're not saving acknowledgement wol commands by publisher cause acknowledgement wol is add by default to each commands
                if (!(command.BinaryCommand is WakeOnLanCommand && ((WakeOnLanCommand)command.BinaryCommand).AddedByPublisher))
                {
                    // Each copy gets a brand-new Guid, stored both as the CommandPoco Guid and as
                    // the command's WebGuid. The copy therefore never shares an identifier with
                    // the original command.
                    var webGuid = Guid.NewGuid();
                    var newCommand = command.BinaryCommand.Clone();
                    newCommand.WebGuid = webGuid;

                    var cmd = new CommandPoco {Guid = webGuid, BinaryCommand = newCommand, CommandType = newCommand.GetType().ToString()};
                    cmd.BinaryCommand.WebGuid = webGuid;
                    // The back-reference to the new task is set so that the command and task sides
                    // of the relation agree.
                    cmd.Task = newTask;
                    newTask.Commands.Add(cmd);
                }
            }
        }

        [HttpGet]
        public ActionResult TaskDetails(int taskId)
        {
            // Groups every response of every command by its agent. A taskId of 0 or less, or a
            // task that cannot be found, yields an empty dictionary, and the view still renders.
            var responses = new Dictionary<AgentPoco, IList<CommandResponsePoco>>();
            if (taskId > 0)
            {
                var task = daoFactory.CreateDaoTask(Transaction).Get(taskId);
                if (task != null)
                {
                    foreach (var command in task.Commands)
                    {
                        foreach (var response in command.Responses)
                        {
                            // One agent answers several commands, so its list is created on first
                            // sight and then appended to.
                            if (!responses.ContainsKey(response.TaskAssigned.Agent))
                            {
                                responses.Add(response.TaskAssigned.Agent, new List<CommandResponsePoco>());
                            }
                            responses[response.TaskAssigned.Agent].Add(response);
                        }
                    }
                }
            }

            ViewData["ListResponses"] = responses;
            return PartialView();
        }

        [HttpGet]
        public ActionResult CommandDetails(string guid)
        {
            // A guid that does not parse yields an empty dictionary instead of an error.
            Guid webGuid;
            var responses = new Dictionary<AgentPoco, CommandResponsePoco>();
            if (Guid.TryParse(guid, out webGuid))
            {
                // Responses are looked up by command WebGuid and keyed by their agent.
                var commandResponses = daoFactory.CreateDaoCommandResponse(Transaction).GetAllFromWebGuid(webGuid);
                if (commandResponses != null && commandResponses.Count > 0)
                {
                    foreach (var response in commandResponses)
                    {
                        responses.Add(response.TaskAssigned.Agent, response);
                    }
                }
            }

            ViewData["ListResponses"] = responses;
            return PartialView();
        }

        private object Publish(PublishedTaskInfo taskInfo, ICollection<Guid> targets)
        {
            // Only agents that GetEnrolled returns for the given identifiers are targeted. The
            // agent-based overload then does the actual work.
            var daoAgent = daoFactory.CreateDaoAgent(Transaction);
            var agents = daoAgent.GetEnrolled(targets);

            return Publish(taskInfo, agents);
        }

        private void PrepareTaskInfo(PublishedTaskInfo taskInfo, out IList<string> errorKeys)
        {
            // errorKeys is always a non-null list. Callers treat an empty list as valid.
            errorKeys = new List<string>();

            if (taskInfo.DelayedPublish)
            {
                // A delayed publish requires a start date, converted to UTC and made precise. A
                // stop date with zero seconds inherits the start's seconds. For example, a start
                // at 10:15:42 and a stop at 12:00:00 give a stop at 12:00:42.
                if (taskInfo.TaskStartDate.HasValue)
                {
                    var startDate = taskInfo.TaskStartDate.Value.ToUniversalTime();
                    taskInfo.TaskStartDate = startDate.GetPreciseDate();
                    // uncompleted date: set completion date seconds to the start date seconds
                    if (taskInfo.TaskStopDate.Second == 0)
                    {
                        taskInfo.TaskStopDate = taskInfo.TaskStopDate.AddSeconds(startDate.Second);
                    }
                }
                else
                {
                    errorKeys.Add("PublishTask_OneShot_BadStartDateError");
                }
            }
            else
            {
                // An immediate publish starts now, in UTC. A stop date with zero seconds takes the
                // current second, in the same way as the delayed case.
                var nowDate = DateTime.UtcNow;
                taskInfo.TaskStartDate = nowDate.GetPreciseDate();
                // uncompleted date: set completion date to the last completed minute with now() seconds
                if (taskInfo.TaskStopDate.Second == 0)
                {
                    taskInfo.TaskStopDate = taskInfo.TaskStopDate.AddSeconds(nowDate.Second);
                }
            }

            // Check if group id selected are well formed if the user want to be notified
            // i => TaskNotifyEmailGroups ==> "\"0\""
            // else i => ["Group1","Group2"]
            if (taskInfo.TaskOptionNotify)
            {
                // The pattern accepts exactly one digit wrapped in double quotes, such as "\"3\"",
                // and keeps only that digit, "3".
                var match = System.Text.RegularExpressions.Regex.Match(taskInfo.TaskNotifyEmailGroups, @"^""([0-9])""$");
                if (!match.Success)
                {
                    try
                    {
                        // Otherwise the value must be a JSON string array. It is stored joined
                        // with semicolons, so ["A","B"] becomes "A;B". A parse failure adds an
                        // error key and is logged.
                        string[] groupsStr = JsonConvert.DeserializeObject<string[]>(taskInfo.TaskNotifyEmailGroups);
                        taskInfo.TaskNotifyEmailGroups = String.Join(";", groupsStr);
                    }
                    catch (Exception ex)
                    {
                        errorKeys.Add("PublishTask_BadEmailSelection");
                        Logger.GetLogger(this).Error(ex);
                    }
                }
                else
                {
                    taskInfo.TaskNotifyEmailGroups = match.Groups[1].Value;
                }
            }

            // The stop date is converted to UTC last, after any seconds adjustment above, and then
            // made precise.
            var taskStopDateUtc = taskInfo.TaskStopDate.ToUniversalTime();
            taskInfo.TaskStopDate = taskStopDateUtc.GetPreciseDate();
        }

        private object Publish(PublishedTaskInfo taskInfo, ICollection<AgentPoco> agents)
        {
            //Validation of params
            if (taskInfo == null)
            {
                throw new ArgumentNullException("taskInfo");
            }
            if (agents == null)
            {
                throw new ArgumentNullException("agents");
            }

            object result = null;
            // Each agent's group is collected once. An unassigned agent contributes a null entry,
            // which the scope check and the error choice below rely on.
            var involvedGroups = agents.Select(x => x.Group).Distinct().ToArray();
            var currentTask = GetCurrentTaskWeb();
            ICollection<MonitoringScope> monitoringScopeErrors;

            //Checking Monitoring antivirus Scope
            if (!CheckMonitoringScope(currentTask, involvedGroups, out monitoringScopeErrors))
            {
                // A failed check with no rule details means that some target group is null or that
                // no detail was recorded. Any unassigned agent selects the "Unassigned" error key,
                // otherwise the "NoDetails" key is used.
                if (monitoringScopeErrors == null || monitoringScopeErrors.Count == 0)
                {
                    string error = involvedGroups.Any(x => x == null) ? "PublishTask_PublicationError_Unassigned" : "PublishTask_PublicationError_NoDetails";
                    result = new Combo<bool, string[]>(false, new[] { error });
                }
                else
                {
                    foreach (var monitoringScope in monitoringScopeErrors)
                    {
                        // Counts, per failing rule, the target agents that have no group or whose
                        // group is in ScopeError.
                        monitoringScope.DevicesError = agents.Count(x => x.Group == null || monitoringScope.ScopeError.Contains(x.Group.Id));
                    }
                    result = new Combo<bool, string[]>(false, new[] { "PublishTask_MonitoringWrongScope" });
                }
            }
            //Publish task
            else
            {
                //Setting defaut name if no name was given
                if (string.IsNullOrWhiteSpace(taskInfo.TaskName))
                {
                    taskInfo.TaskName = Localization.Instance["PublishTask_DefaultName"];
                }

                //Set configuration if task type is supervision or recurrent
                var isScheduledTask = (taskInfo.TaskType == PublishedTaskType.Recurrent || taskInfo.TaskType == PublishedTaskType.Supervision);
                bool isSupervision = false;
                if (isScheduledTask)
                {
                    // Recurrent and supervision tasks get a new configuration Guid. isSupervision
                    // is true only when a cron expression is present.
                    taskInfo.Configuration = Guid.NewGuid();
                    isSupervision = isScheduledTask && !string.IsNullOrWhiteSpace(taskInfo.CronExpression);
                }

                //Clone the current task to avoid the user changing it during the publication thread (which is asynchron)
                taskInfo.Task = currentTask.Clone();
                // The user's task stays for another publication: each published copy stores commands of its own (new Guids).
                ManagerCommon.LoadCommands(currentTask, taskInfo.Task);

                //convert collection to serializable list
                taskInfo.Agents = agents.ToList();

                //Start the publish task thread
                ThreadManager.CreateThread<PublishedTaskInfo>(PublishTask, "Publish task thread").Start(taskInfo);

                //Returning successfull result
                result = new Tuple<bool, bool, bool, Guid>(true, isScheduledTask, isSupervision, taskInfo.Configuration);
            }
            // On success, the result is a tuple of (true, scheduled, supervision, configuration
            // Guid). On failure, it is a Combo of false and error keys.
            return result;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult PublishOnSelectedDevices(string taskInfo)
        {
            // The request transaction is read-only because all writes happen on the background
            // publish thread, which uses its own Publisher.
            Transaction.IsReadOnly = true;
            object result = null;
            try
            {
                // Targets are the agents currently selected in the session. Validation errors are
                // returned as keys, while unexpected exceptions return their message in a tuple
                // instead.
                var info = JsonConvert.DeserializeObject<PublishedTaskInfo>(taskInfo);
                IList<string> validationErrors;
                PrepareTaskInfo(info, out validationErrors);
                if (validationErrors == null || validationErrors.Count == 0)
                {
                    result = Publish(info, DataSession.SelectedAgents);
                }
                else
                {
                    result = new Combo<bool, IList<string>>(false, validationErrors);
                }
            }
            catch (Exception ex)
            {
                result = new Tuple<bool, string>(false, ex.Message);
                Logger.GetLogger(this).Error("Error when publishing on selected devices", ex);
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Resolves the agent identifiers visible in a grid view. It reuses the saved query's
        /// filter but selects only AgentIdentifier, then adds grid filters, a group or scope
        /// restriction chosen from groupId, and group value filters.
        /// </summary>
        private ICollection<Guid> GetCurrentViewTargets(int queryId, int groupId, string[] filters, string[] propvalues)
        {
            // Report query
            var reportingQuery = GetReportingQuery(queryId);

            // Duplicating query to only get Id
            var query = new ReportingQuery("Query_PublishCurrentView")
            {
                Properties = new List<QueryProperty> { new QueryProperty("AgentIdentifier", false) },
                Filter = reportingQuery.Filter
            };

            // Query builder
            var queryBuilder = new QueryBuilderAgent(Transaction.Session, query);

            // Grid filters
            var gridAdapter = new GridAdapter();
            // Grid filters are optional. A null result from ExtractGridFilters adds nothing.
            var gridFilters = gridAdapter.ExtractGridFilters(filters);
            if (gridFilters != null)
            {
                var queryFilter = gridAdapter.ExtractQueryFilter(gridFilters);
                queryBuilder.AddFilter(queryFilter);
            }

            // Limit query to user scope
            var daoGroup = daoFactory.CreateDaoGroup(Transaction);
            // The group is looked up for every id. It only matters for the root-auto test and for
            // the final branch.
            var group = daoGroup.Get(groupId);
            var groupAdapter = new GroupAdapter();
            // A GroupAuto without a parent counts as a root auto group and is handled like the
            // scope-wide ids.
            var selectedGroupIsRootAuto = group is GroupAuto && ((GroupAuto)group).Parent == null;
            // Ids -1 and -3, and root auto groups, are limited to the user's scope. The third
            // argument is true only for -3. A root auto group additionally applies its own group
            // filter.
            if (groupId == -1 || groupId == -3 || selectedGroupIsRootAuto)
            {
                LimitQueryToUserScope(queryBuilder, LoggedUser, groupId == -3);

                if (selectedGroupIsRootAuto)
                {
                    var queryGroupFilter = groupAdapter.ExtractGroupFilter(group, true);
                    queryBuilder.AddFilter(queryGroupFilter);
                }
            }
            else if (groupId == -2)
            {
                // For -2, the view is restricted to the identifiers returned by
                // GetCurrentAgentInfos.
                var agents = GetCurrentAgentInfos();
                queryBuilder.AddFilter<AgentPoco, Guid>("AgentIdentifier", agents.ToArray());
            }
            else
            {
                IQueryFilter selectedGroupFilter;
                // An id of 0 with no matching group selects the filter for agents in no group.
                if (group == null && groupId == 0)
                {
                    selectedGroupFilter = groupAdapter.ExtractNoGroupFilter();
                }
                else
                {
                    selectedGroupFilter = groupAdapter.ExtractGroupFilter(group, true);
                }
                queryBuilder.AddFilter(selectedGroupFilter);
            }

            // Group filter
            var groupFilters = groupAdapter.ExtractGroupFilters(propvalues);
            if (groupFilters != null)
            {
                var groupValuesFilter = groupAdapter.ExtractQueryFilter(daoGroup, groupFilters);
                queryBuilder.AddFilter(groupValuesFilter);
            }

            // The query has a single column, so each row is one boxed value cast straight to Guid.
            return queryBuilder.GetData<object>().Select(x => (Guid)x).ToArray();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult PublishOnCurrentView(string taskInfo, int queryId, int groupId, string[] filters, string[] propvalues)
        {
            // Same flow as PublishOnSelectedDevices. Targets are resolved only after validation
            // passes, so invalid input never runs the view query.
            Transaction.IsReadOnly = true;
            object result = null;
            try
            {
                // Deserializing published task info
                var info = JsonConvert.DeserializeObject<PublishedTaskInfo>(taskInfo);
                IList<string> validationErrors;
                PrepareTaskInfo(info, out validationErrors);
                if (validationErrors == null || validationErrors.Count == 0)
                {
                    var targets = GetCurrentViewTargets(queryId, groupId, filters, propvalues);
                    result = Publish(info, targets);
                }
                else
                {
                    result = new Combo<bool, IList<string>>(false, validationErrors);
                }
            }
            catch (Exception ex)
            {
                result = new Tuple<bool, string>(false, ex.Message);
                Logger.GetLogger(this).Error("Error when publishing on current view devices", ex);
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Collects target agent ids as a union. allDevices takes every enrolled agent in the
        /// user's scope and ignores the groups. Otherwise it takes unassigned agents when requested
        /// and agents enrolled in the selected manual groups. Agents matching each set of
        /// auto-group filters are added in both cases. Null is returned when nothing was collected.
        /// </summary>
        private ICollection<AgentPoco> GetSelectedGroupsTargets(ICollection<int> groups, IList<GroupFilter[]> groupFilters, bool allDevices, bool unassigned)
        {
            IEnumerable<int> result = null;
            var user = LoggedUser;
            var daoAgent = daoFactory.CreateDaoAgent(Transaction);
            var daoGroup = daoFactory.CreateDaoGroup(Transaction);
            var daoGroupManual = daoFactory.CreateDaoGroupManual(Transaction);

            var userScope = daoGroupManual.GetUserScope(user);

            if (allDevices) // Selected all devices
            {
                result = daoAgent.GetAllEnrolled(user, userScope);
            }
            else
            {
                // For example, groups {5} with unassigned set gives the unassigned enrolled ids,
                // united with the ids enrolled in the groups resolved from 5.
                if (unassigned) // Selected unassigned group
                {
                    result = daoAgent.GetUnassignedEnrolled(user);
                }

                // Group membership is resolved only when groups exist on the server. Selected
                // groups that are not GroupManual are dropped here.
                if (daoGroup.HasGroupOnServer())
                {
                    // Each selected manual group is expanded into the manual groups
                    // GetAllFromGroup returns for this user. Their ids are the ones searched for
                    // enrolled agents.
                    var selectionIds = daoGroup.GetAll(groups).Where(group => group is GroupManual).Cast<GroupManual>()
                        .SelectMany(groupManual => daoGroupManual.GetAllFromGroup(groupManual, user))
                        .Select(groupManual => groupManual.Id).ToArray();
                    if (selectionIds.Length > 0)
                    {
                        var newTargetIds = daoAgent.GetEnrolledInGroups(selectionIds);
                        result = result != null ? result.Union(newTargetIds) : newTargetIds;
                    }
                }
            }

            // Each inner array is one independent set of filters. Its matches are added to the
            // result, not intersected with it.
            if (groupFilters != null)
            {
                foreach (var filters in groupFilters.Where(x => x != null))
                {
                    var staticGroupfilterSelection = new GroupFilters { Filters = new List<DomainGroupFilter>() };
                    foreach (var filter in filters)
                    {
                        // Filters that refer to anything other than a GroupAuto are skipped. A set
                        // left with no usable filter adds no agents.
                        var group = daoGroup.Get(filter.GroupId) as GroupAuto;
                        if (group != null)
                        {
                            // Converts the reporting filter into the domain filter type and
                            // carries the auto group's parent along with it.
                            var staticGroup = new DomainGroupFilter { Value = filter.Value, Property = filter.Property, Id = filter.GroupId, Parent = group.Parent };
                            staticGroupfilterSelection.Filters.Add(staticGroup);
                        }
                    }

                    if (staticGroupfilterSelection.Filters.Count > 0)
                    {
                        var filteredAgentsIds = daoAgent.GetAllEnrolled(LoggedUser, userScope, staticGroupfilterSelection);

                        result = result != null ? result.Union(filteredAgentsIds) : filteredAgentsIds;
                    }
                }
            }

            // Null, rather than an empty collection, signals that no source produced any id.
            // Callers check for it.
            return result != null ? daoAgent.GetAll(result.ToList()) : null;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult PublishOnSelectedGroups(string taskInfo, int[] groups, string filters)
        {
            // Publishes to group selections. Recurrent and supervision tasks must have a future
            // occurrence before stop, and one-shot tasks need at least one device.
            Transaction.IsReadOnly = true;
            object result;

            // An empty or missing group list is rejected before the task info is even
            // deserialized.
            if (groups == null || groups.Length == 0)
            {
                result = new Combo<bool, string[]>(false, new[] { "PublishTask_Targets_Text" });
                return Json(result, JsonRequestBehavior.AllowGet);
            }

            try
            {
                // Deserializing published task info

                var info = JsonConvert.DeserializeObject<PublishedTaskInfo>(taskInfo);
                IList<string> validationErrors;
                PrepareTaskInfo(info, out validationErrors);
                // The requested group ids travel with the published info, whatever targets they
                // resolve to.
                info.GroupIds = groups;
                if (validationErrors != null && validationErrors.Count > 0)
                {
                    result = new Combo<bool, IList<string>>(false, validationErrors);
                    return Json(result, JsonRequestBehavior.AllowGet);
                }

                //Check if next recurrent task date is in futur
                // Get source timezone from info.PublisherTimezone else UTC
                TimeZoneInfo sourceTimeZone = info.PublisherTimezone.FindTimezone();

                // Get tasks startDate
                DateTime startDate = info.TaskStartDate ?? DateTime.UtcNow;

                // Cron
                if (info.TaskType == PublishedTaskType.Supervision)
                {
                    // Supervision tasks use the cron expression. If no next occurrence exists, a
                    // generic message is returned. If one exists but is rejected, the message
                    // shows it and the stop date converted to the publisher's timezone.
                    if (!CronConfiguration.TryGetNextOccurrence(info.CronExpression, info.TaskStopDate, startDate, sourceTimeZone, out DateTime? nextOccurrence))
                    {
                        if (!nextOccurrence.HasValue)
                        {
                            result = new Combo<bool, string>(false, Localization.Instance["ScheduledTaskEditionErrorNoNextOccurrence"]);
                            return Json(result, JsonRequestBehavior.AllowGet);
                        }

                        // Occurrences and stop dates are in UTC and are shown in the publisher's
                        // timezone, so the user sees the times they entered.
                        var sourceStartDate = TimeZoneInfo.ConvertTimeFromUtc(nextOccurrence.Value, sourceTimeZone);
                        var sourceDateEnd = TimeZoneInfo.ConvertTimeFromUtc(info.TaskStopDate, sourceTimeZone);

                        string message = string.Format(Localization.Instance["ScheduledTaskEditionErrorWhileGettingNextOccurrence"],
                            sourceStartDate, sourceDateEnd, info.PublisherTimezone);

                        result = new Combo<bool, string>(false, message);
                        return Json(result, JsonRequestBehavior.AllowGet);
                    }
                }
                else if (info.TaskType == PublishedTaskType.Recurrent)
                {
                    // Recurrent tasks run the same check with an interval and unit instead of a
                    // cron expression.
                    if (!IntervalConfiguration.TryGetNextOccurrence(info.TaskInterval, info.TaskIntervalUnit, info.TaskStopDate, startDate, sourceTimeZone, out DateTime? nextOccurrence))
                    {
                        if (!nextOccurrence.HasValue)
                        {
                            result = new Combo<bool, string>(false, Localization.Instance["ScheduledTaskEditionErrorNoNextOccurrence"]);
                            return Json(result, JsonRequestBehavior.AllowGet);
                        }

                        var sourceStartDate = TimeZoneInfo.ConvertTimeFromUtc(nextOccurrence.Value, sourceTimeZone);
                        var sourceDateEnd = TimeZoneInfo.ConvertTimeFromUtc(info.TaskStopDate, sourceTimeZone);

                        string message = string.Format(Localization.Instance["ScheduledTaskEditionErrorWhileGettingNextOccurrence"],
                            sourceStartDate, sourceDateEnd, info.PublisherTimezone);

                        result = new Combo<bool, string>(false, message);
                        return Json(result, JsonRequestBehavior.AllowGet);
                    }
                }

                // Targets are resolved only after the schedule check, so a failing schedule does
                // not query agents.
                var targets = GetTargetDevicesFromGroupSelection(groups, filters);

                // If it's not a supervision or recurrent task => check if there's targets
                bool isScheduledTask = (info.TaskType == PublishedTaskType.Recurrent || info.TaskType == PublishedTaskType.Supervision);

                // A one-shot task with no resolved target fails with an error key. Scheduled tasks
                // may be published without targets.
                if (!isScheduledTask && (targets == null || targets.Count == 0))
                {
                    result = new Combo<bool, string[]>(false, new[] { "PublishTask_PublicationError_NoDevicesSelected" });
                    return Json(result, JsonRequestBehavior.AllowGet);
                }

                // If its a scheduled task with no target, initialize targets, don't make his publish crash
                if (isScheduledTask && targets == null)
                    targets = new List<AgentPoco>();
                
                result = Publish(info, targets);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error when publishing on selected groups devices", ex);
                result = new Combo<bool, string>(false, ex.Message);
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// For example, groups [-1, 4, 4, 0] become distinct [-1, 4, 0]. That sets selectAll and
        /// selectedUnassigned, and leaves [4] as the real group ids.
        /// </summary>
        private ICollection<AgentPoco> GetTargetDevicesFromGroupSelection(int[] groups, string filters)
        {
            IList<GroupFilter[]> groupFilters = null;

            // A null filters string means no group filters. Otherwise it must be a JSON list of
            // filter arrays.
            if (filters != null)
            {
                groupFilters = JsonConvert.DeserializeObject<List<GroupFilter[]>>(filters);
            }

            // -1: all devices, 0: unassigned devices
            var distinctGroupIds = groups.Distinct().ToArray();
            var selectAll = distinctGroupIds.Any(x => x == -1);
            var selectedUnassigned = distinctGroupIds.Any(x => x == 0);

            distinctGroupIds = distinctGroupIds.Where(x => x != -1 && x != 0).ToArray();

            return GetSelectedGroupsTargets(distinctGroupIds, groupFilters, selectAll, selectedUnassigned);
        }

        /// <summary>
        /// Checks each monitoring rule referenced by the models against the target groups. It
        /// records a MonitoringScope for every rule that does not grant some non-null group. With
        /// no models, it returns true and leaves details null.
        /// </summary>
        private bool CheckMonitoringRulesScope(ICollection<MonitoringRuleModel> ruleModels, GroupManual[] scope, out ICollection<MonitoringScope> details)
        {
            var result = true;
            details = null;
            // For example, with scope [G1, G2] and a rule granting only G1, the rule is recorded
            // with ScopeError [G2.Id] and the method returns false.
            if (ruleModels != null && ruleModels.Any())
            {
                details = new List<MonitoringScope>();
                var daoRule = daoFactory.CreateDaoMonitoringRule(Transaction);
                foreach (var ruleModel in ruleModels)
                {
                    if (ruleModel.MonitorRules != null)
                    {
                        // Rule references are de-duplicated by Guid before loading, so a rule used
                        // by several models is fetched once per model.
                        var guids = ruleModel.MonitorRules.Where(x => x != null).Select(x => x.Guid).Distinct().ToArray();
                        var listRules = daoRule.GetAll(guids);
                        foreach (var monitoringRule in listRules)
                        {
                            //Get scopes errors
                            var scopeError = scope.Where(x => x != null)
                                                    .Where(x => !ManagerCommon.IsGranted(monitoringRule.GroupsGranted, x))
                                                    .Select(x => x.Id).ToArray();
                            if (scopeError.Length != 0)
                            {
                                var messageScope = new MonitoringScope { RuleId = monitoringRule.Id, RuleName = monitoringRule.Name, ScopeError = scopeError };
                                details.Add(messageScope);
                            }
                        }
                    }
                }
                // A null entry in scope fails the check even when no rule reported an error.
                result = scope.All(x => x != null) && details.Count == 0;
            }
            return result;
        }

        /// <summary>
        /// Checks if an antivirus rule in the task is in the scope manipulated by the user
        /// </summary>
        /// <param name="task">Task to test</param>
        /// <param name="scope">Scope of the user</param>
        /// <param name="details">Errors details</param>
        /// <returns>Scope ok true/false</returns>
        private bool CheckMonitoringScope(TaskPoco task, GroupManual[] scope, out ICollection<MonitoringScope> details)
        {
            // Only the task's monitoring-rule commands that carry a model are checked. A task
            // without any passes, whatever the scope holds, including unassigned agents.
            if (task == null) { throw new ArgumentNullException("task"); }
            var result = true;
            details = null;

            var models = task.GetBinaryCommands<MonitoringRuleCommand>();
            if (models != null && models.Count > 0)
            {
                var monitoringRules = models.Where(x => x.Model != null).Select(command => command.Model).ToArray(); //Get antivirus commands
                if (monitoringRules.Any())
                {
                    // A null group fails this check before the rules are examined, so details
                    // stays null. Publish turns that into the "Unassigned" error.
                    result = scope.All(x => x != null) && CheckMonitoringRulesScope(monitoringRules, scope, out details);
                }
            }
            return result;
        }

        /// <summary>
        /// Thread for task publication
        /// </summary>
        /// <param name="taskInfo"></param>
        private void PublishTask(PublishedTaskInfo taskInfo)
        {
            // Runs on the thread started by Publish. The Publisher is disposed on exit, and any
            // exception is passed to ExceptionHandled instead of escaping the thread.
            if (taskInfo == null) { throw new ArgumentNullException("taskInfo"); }

            // ReadOnly is false because publishing writes tasks, unlike the read-only request
            // transaction.
            using (var publisher = new Publisher(daoFactory) { ReadOnly = false })
            {
                try
                {
                    publisher.PublisherId = LoggedUser.Id;
                    publisher.PublisherType = PublisherType.WebApplication;
                    publisher.PublishTask(taskInfo);
                }
                catch (Exception fatalException)
                {
                    publisher.ExceptionHandled(fatalException);
                }
            }
        }

        [HttpGet]
        [Authorize(Roles = "multiView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult LoadEmailForPublishView()
        {
            // Reads the five configured mail group names. Each name falls back to its localized
            // default when the configuration value is null.
            string mailGroup1;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name, out mailGroup1, mail => mail ?? Localization.Instance["Mail_Grouping_Group1"]);
            string mailGroup2; 
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name, out mailGroup2, mail => mail ?? Localization.Instance["Mail_Grouping_Group2"]);
            string mailGroup3;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name, out mailGroup3, mail => mail ?? Localization.Instance["Mail_Grouping_Group3"]);
            string mailGroup4;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name, out mailGroup4, mail => mail ?? Localization.Instance["Mail_Grouping_Group4"]);
            string mailGroup5;
            DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name, out mailGroup5, mail => mail ?? Localization.Instance["Mail_Grouping_Group5"]);

            // The array order follows groups 1 to 5.
            string[] mails = {mailGroup1, mailGroup2, mailGroup3, mailGroup4, mailGroup5 };
            return Json((mails), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Used to check if the task contains a file, used in the LockDevice dialog box
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "multiView_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult TaskContainFile()
        {
            // Returns true when any command of the current session task has a model implementing
            // IModelTransfer.
            bool containsFile = GetCurrentTaskWeb().Commands
                                                   .Any(x => x.BinaryCommand.Model is IModelTransfer);
            return Json(containsFile, JsonRequestBehavior.AllowGet);
        }
    }
}
