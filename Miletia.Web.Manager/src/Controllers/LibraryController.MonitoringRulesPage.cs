/*
 * Part of LibraryController that serves the monitoring rules page, the downloads grid definition
 * and the editing of recurring scheduled tasks. MonitoringRules loads the rule list, keeps the
 * filter and sort choice in the session, and then runs SetMonitoringRulesFilter before
 * SetMonitoringRulesOrder. Both of those methods also fill ViewData for the view's dropdowns and
 * sort headers. The two scheduled-task edit actions share LoadTaskInfo for validation, save the
 * updated configuration, and then ask the scheduler for the next occurrence, reporting failure
 * through LocalizedException. StopPreviousScheduledTask uses the caller's transaction and defers
 * the async engine refresh until that transaction commits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using Miletia.Async;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Engine.Pulse;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Grid;
using Miletia.Manager.Commands;
using Miletia.Manager.Engines;
using Miletia.Manager.Monitoring;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine.Configuration;
using Miletia.Web.Manager.Models.Library;
using Miletia.Web.Server.Administration;
using Newtonsoft.Json;
using Miletia.FileTransfer;
using Miletia.Adapter.Common;
using Miletia.Common.Web;
using NHibernate.Linq;
using Miletia.Common.Plugin;
using System.Web;
using NHibernate.Transform;
using OpenMcdf;
using Miletia.Manager.Common.Domain.File;
using ICSharpCode.SharpZipLib.Zip;
using NHibernate.Mapping;
using System.Runtime.CompilerServices;
using Miletia.Common.Windows;
using Miletia.Manager.Engine;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using Google.Apis.Requests;
using Google.Apis.Http;
using System.Threading;
using NHibernate;
using Miletia.Web.Manager;
using NLog;
using Miletia.Manager.Common.Utils;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController : WebController
    {
        /// <summary>
        /// Stops a scheduling configuration and marks its pending tasks as stopped. It returns
        /// false only when the scheduler refuses to stop the configuration, and in that case no
        /// task rows are touched. stopInProgress is passed to the DAO query, which decides whether
        /// running tasks are included.
        /// </summary>
        private bool StopPreviousScheduledTask(DaoTransaction daoTransaction, SchedulingConfiguration configuration, bool stopInProgress = true)
        {
            if (!_scheduler.StopConfiguration(configuration))
            {
                return false;
            }

            var daoScheduled = daoFactory.CreateDaoScheduledTask(daoTransaction);
            // Nothing to disable still counts as success, and no refresh is queued.
            var lstForDisabling = daoScheduled.GetAllForDisabling(configuration, stopInProgress);
            if (!lstForDisabling.Any())
            {
                return true;
            }
            
            foreach (var scheduledTaskPoco in lstForDisabling)
            {
                // The current state is saved in PreviousState before it is overwritten.
                scheduledTaskPoco.PreviousState = scheduledTaskPoco.State;
                scheduledTaskPoco.State = TaskPoco.TaskResponseState.STOPPED;

                daoScheduled.Update(scheduledTaskPoco);
            }

            // The refresh is registered on commit so the async engine reloads its schedule list
            // only after the STOPPED states are persisted. If the transaction never commits, no
            // refresh happens.
            daoTransaction.TransactionCommitted += () => _asyncEngine.RefreshTasksList(Miletia.Async.EventArgs.TaskType.SCHEDULE);
            
            return true;
        }

        /// <summary>
        /// Sorts the rule list and exposes the sort state to the view. The view gets blank
        /// sidx/sord replaced by "Name"/"asc", but the switch below uses the raw sidx, so a null or
        /// unknown column leaves the list in its incoming order.
        /// </summary>
        private List<MonitoringRulesModel> SetMonitoringRulesOrder(List<MonitoringRulesModel> list, string sidx = "Name", string sord = "asc")
        {
            ViewData["sidx"] = !string.IsNullOrWhiteSpace(sidx) ? sidx : "Name";
            ViewData["sord"] = !string.IsNullOrWhiteSpace(sord) ? sord : "asc";
            // Column keys the view may offer as sortable headers; each one has a case in the
            // switch below.
            ViewData["sorters"] = new[] { "Name", "LastChangeDate", "Severity", "Frequency", "NbMachine" };

            // Tri standard du tableau
            switch (sidx)
            {
                case "Name":
                    // Any sord other than exactly "asc", including null or "ASC", gives descending
                    // order.
                    list = sord == "asc" ? list.OrderBy(x => x.ruleName).ToList() : list.OrderByDescending(x => x.ruleName).ToList();
                    break;
                case "NbMachine":
                    list = sord == "asc" ? list.OrderBy(x => x.nbOfAgents).ToList() : list.OrderByDescending(x => x.nbOfAgents).ToList();
                    break;
                case "Frequency":
                    // Frequencies are compared through a unit-prefixed string so that minutes come
                    // before hours and hours before days.
                    list = sord == "asc" ? list.OrderBy(x => EvaluateFrequencyForSorting(x.frequency)).ToList() : list.OrderByDescending(x => EvaluateFrequencyForSorting(x.frequency)).ToList();
                    break;
                case "Severity":
                    list = sord == "asc" ? list.OrderBy(x => x.alertLevel).ToList() : list.OrderByDescending(x => x.alertLevel).ToList(); ;
                    break;
                case "LastChangeDate":
                    list = sord == "asc" ? list.OrderBy(x => x.dateToSort).ToList() : list.OrderByDescending(x => x.dateToSort).ToList(); ;
                    break;
            }
            return list;
        }

        /// <summary>
        /// Builds a sort key from a display frequency by putting a letter in front of it for its
        /// unit. For example, "5 minutes" becomes "A5 minutes" and "2 hours" becomes "B2 hours".
        /// Units are matched against the localized long names in the order minutes, hours, days.
        /// Within one unit the key compares as text, so "10 …" sorts before "5 …". A null argument
        /// throws on Contains.
        /// </summary>
        private string EvaluateFrequencyForSorting(string monitoringRuleFrequency)
        {
            string valueReturned = string.Empty;
            if (monitoringRuleFrequency.Contains(Localization.Instance["Common_Minutes_Long"])) 
            {
                valueReturned = monitoringRuleFrequency.Insert(0, "A");
            }
            else if(monitoringRuleFrequency.Contains(Localization.Instance["Common_Hours_Long"])) 
            {
                valueReturned = monitoringRuleFrequency.Insert(0, "B");
            }
            else if(monitoringRuleFrequency.Contains(Localization.Instance["Common_Days_Long"])) 
            {
                valueReturned = monitoringRuleFrequency.Insert(0, "C");
            }

            // A frequency that names no known unit gets an empty key and sorts ahead of every
            // prefixed one in ascending order.
            return valueReturned;
        }

        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public ActionResult MonitoringRules(string sidx = "Name", string sord = "asc", int enabled = -1, int maintenance = -1)
        {
            var daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction);
            var daoAgent = daoFactory.CreateDaoAgent(Transaction);
            var list = GetMonitoringRulesList();

            // Counts agents covered by an OFFLINE alert rule against all enrolled agents visible
            // to the user, shown as for example "12 / 40".
            int nbOfDeviceIncludedWithRule = daoMonitoringRuleAssigned.CountAgents(LoggedUser, Miletia.Common.Monitoring.MonitorRuleTypeAlert.OFFLINE);
            int totalDeviceEnrolled = daoAgent.CountAllEnrolled(LoggedUser);
            ViewData["rulesEnabled"] = list.Count(x => x.enabled);
            ViewData["countDevicesMonitor"] = $"{nbOfDeviceIncludedWithRule} / {totalDeviceEnrolled}";
            ViewData["lastTriggerred"] = 0;

            var ruleFilter = DataSession.ruleFilter;
            if (ruleFilter == null)
            {
                ruleFilter = new Dictionary<string, object>();
                ruleFilter.Add("sidx", sidx);
                ruleFilter.Add("sord", sord);
                ruleFilter.Add("enabled", 0);
                ruleFilter.Add("maintenance", 0);
                DataSession.ruleFilter = ruleFilter;
            }
            else if(enabled != -1)
            {
                // When a filter choice is present, all four values are overwritten together.
                // Sending enabled without maintenance therefore stores maintenance as -1, which
                // matches no filter case and selects no dropdown entry.
                ruleFilter["sidx"] = sidx;
                ruleFilter["sord"] = sord;
                ruleFilter["enabled"] = enabled;
                ruleFilter["maintenance"] = maintenance;
            }
            // The stored values are unboxed with (int), so anything written into
            // ruleFilter["enabled"] or ruleFilter["maintenance"] must be a boxed int. Filtering
            // runs before sorting.
            list = SetMonitoringRulesFilter(list, (int)ruleFilter["enabled"], (int)ruleFilter["maintenance"]);
            list = SetMonitoringRulesOrder(list, ruleFilter["sidx"] as string, ruleFilter["sord"] as string);
            return PartialView(list);
        }
        /// <summary>
        /// Applies the two independent filters one after the other. 1 and 2 restrict the list, and
        /// any other value, 0 included, leaves it unchanged. The method also rebuilds the dropdowns
        /// so they show the active choice.
        /// </summary>
        private List<MonitoringRulesModel> SetMonitoringRulesFilter(List<MonitoringRulesModel> list, int enabled, int maintenance)
        {
            ViewData["enabled"] = enabled;
            ViewData["maintenance"] = maintenance;

            switch(enabled)
            {
                case 1:
                    list = list.Where(x => x.enabled).ToList();
                    break;
                case 2:
                    list = list.Where(x => !x.enabled).ToList();
                    break;
            }

            switch (maintenance)
            {
                case 1:
                    // Rules whose template name equals the localized "none" text are the ones
                    // without a maintenance template. This is what the "without maintenance"
                    // option (value 1) selects.
                    list = list.Where(x => x.templateName == Localization.Instance["Common_NoneF"]).ToList();
                    break;
                case 2:
                    list = list.Where(x => x.templateName != Localization.Instance["Common_NoneF"]).ToList();
                    break;
            }
            CreateSelectFilterRules(enabled, maintenance);
            return list;
        }
        /// <summary>
        /// Fills ViewData with two three-entry dropdowns whose values 0/1/2 match the cases in
        /// SetMonitoringRulesFilter. Entry 0 is a placeholder and is never marked Selected
        /// explicitly, so for 0 or an unexpected value no entry is flagged.
        /// </summary>
        private void CreateSelectFilterRules(int enabled, int maintenance)
        {
            // Enabled Filter
            SelectListItem filterEnabled = new SelectListItem() { Text = "-- " + Localization.Instance["Filter_EnabledFilter"] + " --", Value = "0" };
            SelectListItem filterEnabledTrue = new SelectListItem() { Text = Localization.Instance["Common_Enabled"], Value = "1" };
            SelectListItem filterEnabledFalse = new SelectListItem() { Text = Localization.Instance["Common_Disabled"], Value = "2" };
            switch (enabled)
            {
                case 1:
                    filterEnabledTrue.Selected = true;
                    break;
                case 2:
                    filterEnabledFalse.Selected = true;
                    break;
            }
            ViewData["listEnabled"] = new List<SelectListItem>() { filterEnabled, filterEnabledTrue, filterEnabledFalse };

            // Maintenance Filter
            SelectListItem filterMaintenance = new SelectListItem() { Text = "-- " + Localization.Instance["Filter_MaintenanceFilter"] + " --", Value = "0" };
            SelectListItem filterMaintenanceTrue = new SelectListItem() { Text = Localization.Instance["Filter_WithoutMaintenanceFilter"], Value = "1" };
            SelectListItem filterMaintenanceFalse = new SelectListItem() { Text = Localization.Instance["Filter_WithMaintenanceFilter"], Value = "2" };
            switch (maintenance)
            {
                case 1:
                    filterMaintenanceTrue.Selected = true;
                    break;
                case 2:
                    filterMaintenanceFalse.Selected = true;
                    break;
            }
            ViewData["listMaintenance"] = new List<SelectListItem>() { filterMaintenance, filterMaintenanceTrue, filterMaintenanceFalse };
        }

        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "monitoring_right_manage"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult EditMonitoringRules(int ruleId = 0)
        {
            ViewData["modeViewCommand"] = false;
            // Notification view data is filled before any branch, so it is also set up when a
            // redirect follows.
            SetNotificationViewDataContent();

            var daoRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            ActionResult response = RedirectToAction("NotAvailable");
            if (ruleId != 0)
            {
                var monitorRulePoco = daoRule.Get(ruleId);
                if (monitorRulePoco != null)
                {
                    if (ManagerCommon.IsGranted(daoFactory.CreateDaoUser(Transaction).GetByName(User.Identity.Name), monitorRulePoco, true) == 1)
                    {
                        response = PartialView();
                    }
                    else
                    {
                        response = RedirectToAction("NotInScope");
                    }
                }
            }
            else
            {
                response = PartialView();
            }
            return response;
        }

        #region downloads stuff
        /// <summary>
        /// Static, so one list is shared by every controller instance in the process. The getter
        /// creates the list on first read, and again after null is assigned, so callers never
        /// receive null from it.
        /// </summary>
        private static List<JsonDeleteFileModel> notRemovableFiles
        {
            get
            {
                return _notRemovableFiles ?? (_notRemovableFiles = new List<JsonDeleteFileModel>());
            }
            set
            {
                _notRemovableFiles = value;
            }
        }

        /// <summary>
        ///     Download table creation
        /// </summary>
        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [Authorize(Roles = "resources_right")]
        public ActionResult GetDownloadTable()
        {
            var grid = new Grid { Accessor = "#downloadsList" };
            grid.AltCssClass = "AltRowClassManager";
            grid.Options = new GridOptions { Type = JQGridDataType.xml, Loadonce = false, Sortable = true, Autowidth = false };
            grid.Options.Url = "/Library/GetDownloads";
            // The page size comes from the user's UI settings, while the selectable sizes are
            // fixed at 25, 50 and 75.
            grid.Options.RowNum = LoggedUser.UISettings.DownloadPaging;
            grid.Options.MultiSelect = true;
            grid.RowList = new[] { 25, 50, 75 };
            grid.Options.ViewRecords = true;
            grid.Options.Mtype = JQGridMType.POST;
            grid.Options.SortName = "DateCreated";
            grid.Options.SortOrder = JQGridSortOrder.Desc;

            // The column headers pair by position with the eight AddColumn calls below, so the two
            // lists must keep the same order and count.
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_id"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_filename"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_date_created"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_date_received"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_hostname"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_task"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_state"]);
            grid.JsonColumnNames.Add(Localization.Instance["Downloads_size"]);

            grid.AddColumn("Id", "Id", true, GridAlign.left, false, null, null, "", true);
            grid.AddColumn("Filename", "Filename", false, GridAlign.left, true, GridSortType.str, null, "250", true);
            grid.AddColumn("DateCreated", "DateCreated", false, GridAlign.center, true, GridSortType.str, GridFormatter.date, "120", false);
            // The second argument is the source path into the row data, which is how DateReceived,
            // Hostname and Task read nested response, agent and task values.
            grid.AddColumn("DateReceived", "Response.DateStop", false, GridAlign.center, true, GridSortType.str, GridFormatter.date, "120", false);
            grid.AddColumn("Hostname", "Response.TaskAssigned.Agent.MachineName", false, GridAlign.left, true, GridSortType.str, null, "150", true);
            grid.AddColumn("Task", "Response.Command.Task.Name", false, GridAlign.left, true, GridSortType.str, null, "200", true);
            grid.AddColumn("State", "Response.ResponseState", false, GridAlign.left, false, null, GridFormatter.fileState, "80", false);
            grid.AddColumn("Size", "Size", false, GridAlign.left, false, GridSortType.str, GridFormatter.size, "60", false);

            grid.Options.GridPager = new GridPager
            {
                Accessor = "#gridpagerDownloads",
                HasFilterToolBar = true,
                Attributes =
                new GridPagerAttributes
                {
                    add = false,
                    del = false,
                    edit = false,
                    refresh = false,
                    search = false
                }
            };

            // AllowGet is required because MVC refuses to return JSON to a GET request without it.
            return Json(grid, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region scheduled/interval tasks
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void EditScheduledIntervalTask(string taskInfo)
        {
            var model = LoadTaskInfo<IntervalTaskInfo>(taskInfo);
            // Zero or a negative interval is rejected before any configuration is loaded.
            if (model.Interval <= 0)
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidInterval");
            }

            var configuration = LoadSchedulingConfiguration<SchedulingIntervalConfiguration>(Transaction, model);
            configuration.Interval = model.Interval;
            configuration.IntervalUnit = model.IntervalUnit;
            // The configuration is updated before the next-occurrence check, so that check sees
            // the new interval and unit.
            daoFactory.CreateDaoSchedulingConfiguration(Transaction).Update(configuration);

            DateTime? nextOccurrence;
            TimeZoneInfo tzi;
            if (IntervalConfiguration.TryGetNextOccurrence(configuration, out tzi, out nextOccurrence) && nextOccurrence.HasValue)
            {
                return;
            }

            // No date at all gives the generic "no next occurrence" error.
            if (!nextOccurrence.HasValue)
            {
                throw new LocalizedException("ScheduledTaskEditionErrorNoNextOccurrence");
            }

            // A date exists but was not accepted, for instance when it falls beyond the end date.
            // Both times are converted from UTC to the task's timezone so the message shows them
            // in local terms.
            var timezone = TimeZoneInfoUtils.FindTimezone(model.Timezone);
            var nextOccurrenceDate = TimeZoneInfo.ConvertTimeFromUtc(nextOccurrence.Value, timezone);
            var endDate = TimeZoneInfo.ConvertTimeFromUtc(configuration.EndDate, timezone);

            throw new LocalizedException("ScheduledTaskEditionErrorWhileGettingNextOccurrence", nextOccurrenceDate, endDate, model.Timezone);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "taskList_settings,recurrent_task_config"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void EditScheduledCronTask(string taskInfo)
        {
            var model = LoadTaskInfo<ScheduledTaskInfo>(taskInfo);
            string normalizedCronExpression;
            if (!CronConfiguration.IsValidExpression(model.CronExpression, out normalizedCronExpression))
            {
                throw new LocalizedException("PublishTask_BadCronExpression");
            }

            var configuration = LoadSchedulingConfiguration<SchedulingCronConfiguration>(Transaction, model);
            configuration.CronExpression = normalizedCronExpression;
            daoFactory.CreateDaoSchedulingConfiguration(Transaction).Update(configuration);

            DateTime? nextOccurrence;
            TimeZoneInfo tzi;
            if (CronConfiguration.TryGetNextOccurrence(configuration, out tzi, out nextOccurrence) && nextOccurrence.HasValue)
            {
                return;
            }

            if (!nextOccurrence.HasValue)
            {
                throw new LocalizedException("ScheduledTaskEditionErrorNoNextOccurrence");
            }

            var timezone = TimeZoneInfoUtils.FindTimezone(model.Timezone);
            var nextOccurrenceDate = TimeZoneInfo.ConvertTimeFromUtc(nextOccurrence.Value, timezone);
            var endDate = TimeZoneInfo.ConvertTimeFromUtc(configuration.EndDate, timezone);

            throw new LocalizedException("ScheduledTaskEditionErrorWhileGettingNextOccurrence", nextOccurrenceDate, endDate, model.Timezone);
        }

        /// <summary>
        /// Deserializes and validates task info shared by both schedule edits. The checks run in a
        /// fixed order and the first failure throws: parse error, empty TaskId, empty scope,
        /// non-positive validity, then a start date not strictly before the stop date. Equal start
        /// and stop dates are rejected.
        /// </summary>
        private T LoadTaskInfo<T>(string taskInfo) where T : TaskInfoBase
        {
            T model;
            try
            {
                model = JsonConvert.DeserializeObject<T>(taskInfo);
            }
            catch (Exception)
            {
                // Every deserialization failure, such as malformed JSON or a null argument, is
                // reported as the same localized "invalid task information" error.
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }

            if (model.TaskId == Guid.Empty)
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }

            if (model.Scope.Length == 0)
            {
                throw new LocalizedException("TaskTemplatesLibrary_Error_ScopeEmpty");
            }

            if (model.Validity <= 0)
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidTimeout");
            }

            if (model.StartDate >= model.StopDate)
            {
                throw new LocalizedException("ScheduledTaskEditionInvalidStartDateCompareEndDate");
            }

            return model;
        }
        #endregion

        /// <summary>
        /// Returns the repository file folder and creates it first if it is missing. Each read
        /// builds a new DirectoryInfo and checks the disk again.
        /// </summary>
        private DirectoryInfo DirectoryDownload
        {
            get
            {
                var root = new DirectoryInfo(DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder());
                if (!root.Exists) { root.Create(); }

                return root;
            }
        }
    }
}
