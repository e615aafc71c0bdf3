/*
 * Serves the dashboard panel: one partial view plus GET actions that each return a compact JSON
 * array of {text, value} entries for a chart. Most actions first mark the request's shared
 * Transaction read-only. They then derive a scope from the session breadcrumb, where a selected
 * agent wins over a selected group and the root group counts as no group, and pass that scope with
 * LoggedUser to a DAO query. The returned rows are grouped and counted in memory, and enum members
 * with no rows are still emitted with a zero, so charts keep a stable set of series.
 * GetSmartStatus instead uses the user's group scope directly and returns one number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Conformity;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Every action works from DataSession, LoggedUser, Transaction and daoFactory supplied by
    /// WebController; the class declares no fields, so nothing is kept between requests.
    /// </summary>
    public class DashboardController : WebController
    {
        [HttpGet]
        public ActionResult PanelDashboard()
        {
            // Rendered as a partial, without a layout, so it can be embedded in another page; the
            // JSON actions below are requested separately.
            return PartialView();
        }

        [HttpGet]
        public JsonResult GetOnlineOffline()
        {
            // Set before any DAO is created from the transaction, because every DAO in the action
            // shares it.
            Transaction.IsReadOnly = true;

            // The root group is loaded only to compare against the breadcrumb: selecting the root
            // means no group filter, so groupId stays null.
            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            // Guid.Empty and null are the values passed on when nothing narrower than the user's
            // own view is selected.
            Guid agentId = Guid.Empty;
            int? groupId = null;

            // An agent breadcrumb takes precedence; when it is set, any group breadcrumb is
            // ignored and groupId stays null. Example: group 7 and an agent both in the session
            // gives only agentId.
            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    // If GetRootGroup returns null, rootGroup?.Id is null, so any non-null
                    // breadcrumb group is used as the filter.
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }
            // Each returned device carries one Status; the counting happens here, in memory,
            // rather than in the query.
            var devices = daoFactory.Create<DaoAgent>(Transaction).GetOnOffStatusesForDashboard(LoggedUser, groupId, agentId);

            // Two devices in one status and one device in another give a dictionary with counts 2
            // and 1; statuses with no device are simply absent.
            var onOffStatusesCounters = devices
                .GroupBy(x => x.Status)
                .ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();

            // Walks every declared OnOffStatus value so that statuses with no device still appear
            // with value 0.
            var onOffValues = Enum.GetValues(typeof(OnOffStatus));
            foreach (OnOffStatus onoffStatus in onOffValues)
            {
                int count;
                if (!onOffStatusesCounters.TryGetValue(onoffStatus, out count))
                {
                    count = 0;
                }

                // Inserting at index 0 reverses the order, so the JSON lists statuses from the
                // last declared value to the first.
                result.Insert(0, new
                {
                    text = string.Format("{0}", onoffStatus),
                    value = count
                });
            }

            // Formatting.None writes compact JSON without indentation.
            return new JsonNetResult(result, Formatting.None);

        }
 
        [HttpGet]
        public JsonResult GetOsRepartition()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            // Same breadcrumb resolution as GetOnlineOffline: the agent first, then a non-root
            // group.
            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            // Expected to hold at most one entry per OS family; the SingleOrDefault below throws
            // if a family appears twice.
            var osFamilyRepartition = daoAgents.GetOsFamilyRepartitionForDashboard(LoggedUser, groupId, agentId);

            var result = new List<object>();

            // Distinct drops the repeated values Enum.GetValues returns for members sharing one
            // number, so no family is listed twice.
            var osFamilyValues = Enum.GetValues(typeof(OSFamily)).Cast<OSFamily>().Distinct();
            foreach (OSFamily osFamily in osFamilyValues)
            {
                // ExcludeAndroidAgents comes from the base controller; when it is set, Android
                // gets no entry at all, not even a zero.
                if (osFamily == OSFamily.Android && ExcludeAndroidAgents)
                {
                    continue;
                }

                // Families missing from the query result count as 0 through the ?. and ?? pair.
                var count = osFamilyRepartition.SingleOrDefault(x => x.OsFamily == osFamily)?.Count ?? 0;

                // Unknown and ThirdParty are shown only when they have devices, while other
                // families are listed even at 0. The order follows the enum declaration, unlike
                // the reversed lists in the on/off and incident actions.
                if (count == 0 && (osFamily == OSFamily.Unknown || osFamily == OSFamily.ThirdParty))
                    continue;

                result.Add(new
                {
                    text = osFamily.StoredName(),
                    value = count
                });
            }

            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        public JsonResult GetUpdatesRepartition()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            // Same breadcrumb resolution as GetOnlineOffline.
            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }
            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            // Each returned item adds one to exactly one of the four counters below.
            var updateRepartition = daoAgents.GetUpdatesForDashboard(LoggedUser, groupId, agentId);

            var result = new List<object>();
            var criticalUpdatesCount = 0;
            var updatesCount = 0;
            var notApplicableCount = 0;
            var dontHaveUpdateCount = 0;
            
            // Non-Windows items go to NotApplicable whatever their update flags; for Windows,
            // critical updates win over ordinary ones. Example: a Windows item with both flags,
            // one with only HasUpdates, one with neither, and one non-Windows item give 1
            // HasCriticalUpdates, 1 HasUpdates, 1 UpToDate and 1 NotApplicable.
            foreach (var item in updateRepartition)
            {
                if (item.OsFamily != OSFamily.Windows)
                {
                    notApplicableCount++;
                    continue;
                }
                if (item.HasCriticalUpdates)
                    criticalUpdatesCount++;
                else if (item.HasUpdates)
                    updatesCount++;
                else
                    dontHaveUpdateCount++;
            }

            // All four entries are always present, even at zero, in this fixed order, and their
            // text values are literal keys rather than enum names.
            result.Add(new
            {
                text = "UpToDate",
                value = dontHaveUpdateCount
            });

            result.Add(new
            {
                text = "HasCriticalUpdates",
                value = criticalUpdatesCount
            });

            result.Add(new
            {
                text = "HasUpdates",
                value = updatesCount
            });

            result.Add(new
            {
                text = "NotApplicable",
                value = notApplicableCount
            });

            return new JsonNetResult(result, Formatting.None);
        }

        /// <summary>
        /// Both role names are listed, so holding either role grants access.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public JsonResult GetCompliance()
        {
            Transaction.IsReadOnly = true;

            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            
            var daoGroups = daoFactory.Create<DaoGroupManual>(Transaction);
            var daoConformity = daoFactory.CreateDaoConformity(Transaction);

            var rootGroup = daoGroups.GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;
            // excludedId and clientScope are set only by the breadcrumb branches below; both stay
            // null when nothing, or only the root group, is selected.
            int? excludedId = null;

            IList<int> clientScope = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
                // The agent entity is loaded only to turn the breadcrumb Guid into the numeric Id
                // that GetConformity takes.
                var agent = daoAgents.Get(DataSession.BreadcrumbAgent.Value);
                excludedId = agent.Id;
            }
            else if (DataSession.BreadcrumbGroup != null)
            {
                if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                {
                    groupId = DataSession.BreadcrumbGroup.Value;
                    // For a non-root group, clientScope starts as the int ids returned for that
                    // group.
                    clientScope = daoGroups.GetAllFromGroup(DataSession.BreadcrumbGroup.Value);
                }
            }

            // The user's own scope is applied after the breadcrumb scope; when it is null,
            // clientScope stays as the breadcrumb left it, possibly null.
            var userScope = daoGroups.GetUserScope(LoggedUser, false);

            if (userScope != null)
            {
                // With no group scope the result is a copy of the user's scope; otherwise only ids
                // present in both remain. Example: user scope {1,2,3} and group ids {2,3,4} give
                // {2,3}.
                clientScope = clientScope == null ? new List<int>(userScope) : userScope.Intersect(clientScope).ToList();
            }

            var conformityDataManager = ConformityDataManager.Instance;
            // Only templates whose Disabled flag is set are collected; their ids are handed to
            // GetConformity as its excludes argument.
            var excludes = daoConformity.GetAll()
                .Where(template => template.Disabled).Select(x=>x.Id).ToArray();
            var conformityResult = conformityDataManager.GetConformity(clientScope, excludedId, ExcludeAndroidAgents, excludes);
            
            var result = new List<object>();

            // Despite its name, devicesDisabledCount holds the enrolled-device count for the same
            // breadcrumb scope; the N/A total is derived from it.
            var devicesDisabledCount = daoAgents.CountEnrolledForDashboard(LoggedUser, groupId, agentId);
            // Only entries whose Value is non-null count as devices with a conformity result.
            var devicesWithConformityCount = conformityResult.Count(x => x.Value.HasValue);
            // Math.Max keeps the N/A total from going negative when conformity results outnumber
            // enrolled devices. Example: 5 enrolled and 2 with values gives 3; 2 enrolled and 3
            // with values gives 0.
            var devicesNotStartedCount = Math.Max(devicesDisabledCount - devicesWithConformityCount, 0);
            // Average over nullable values skips the nulls and yields null when no entry has a
            // value, including when the result is empty. Example: 0.5, 1.0 and null average to
            // 0.75.
            var sum = conformityResult.Average(x => x.Value);

            // Scales the average to a percentage and falls back to 0 when it is null, so 0.75
            // becomes 75.
            var average = sum * 100 ?? 0;

            // The N/A entry always reports percent 0; only the Conformity entry carries the
            // computed average.
            result.Add(new
            {
                text = "N/A",
                value = new
                {
                    total = devicesNotStartedCount,
                    percent = 0
                }
            });
            result.Add(new
            {
                text = "Conformity",
                value = new
                {
                    total = devicesWithConformityCount,
                    percent = average
                }
            });

            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetOpenedIncidentsRepartition()
        {
            // GetIncidentsByStatus applies the read-only flag and the breadcrumb scope; this
            // action only counts the returned incidents per alert level.
            var incidentsRepartition = GetIncidentsByStatus(IncidentManagementStatus.Opened)
                .GroupBy(x => x.AlertLevel)
                .ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();

            // Distinct guards against values repeated by enum members that share a number.
            var incidentsLevel = Enum.GetValues(typeof(MonitorRuleAlertLevel)).Cast<MonitorRuleAlertLevel>().Distinct();

            foreach (MonitorRuleAlertLevel incidentLevel in incidentsLevel)
            {
                int count;
                if (!incidentsRepartition.TryGetValue(incidentLevel, out count))
                {
                    count = 0;
                }

                // Inserting at index 0 emits the levels in reverse declaration order, with 0 for
                // levels that have no opened incident.
                result.Insert(0, new
                {
                    text = incidentLevel.StoredName(),
                    value = count
                });
            }

            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetClosedIncidentsRepartition()
        {
            // Same counting as GetOpenedIncidentsRepartition, applied to closed incidents.
            var incidentsRepartition = GetIncidentsByStatus(IncidentManagementStatus.Closed)
                .GroupBy(x => x.AlertLevel)
                .ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();

            var incidentsLevel = Enum.GetValues(typeof(MonitorRuleAlertLevel)).Cast<MonitorRuleAlertLevel>().Distinct();

            foreach (MonitorRuleAlertLevel incidentLevel in incidentsLevel)
            {
                int count;
                if (!incidentsRepartition.TryGetValue(incidentLevel, out count))
                {
                    count = 0;
                }

                // Reverse declaration order again, with 0 for levels that have no closed incident.
                result.Insert(0, new
                {
                    text = incidentLevel.StoredName(),
                    value = count
                });
            }

            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetIncidentsHistory()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            var daoIncidentManagement = daoFactory.Create<DaoIncidentManagement>(Transaction);

            // Local server time; both the seven-day window and the loop bound below are based on
            // it.
            var now = DateTime.Now;

            // Midnight six days back, so the window covers seven calendar days ending today.
            // Example: now on the 10th at 14:00 gives a startDate of the 4th at 00:00.
            var startDate = now.AddDays(-6).Date;

            // Incidents are bucketed by the calendar day of their StartDate; only the Low, Normal
            // and High levels are counted into the three fields.
            var incidentHistoryType = daoIncidentManagement
                .GetIncidentsHistoryForDashboard(LoggedUser, groupId, agentId, startDate, now)
                .GroupBy(x => x.StartDate.Date)
                .ToDictionary(x => x.Key, x => new LevelCounters
                {
                    LowCounters = x.Count(i => i.AlertLevel == MonitorRuleAlertLevel.Low),
                    NormalCounters = x.Count(i => i.AlertLevel == MonitorRuleAlertLevel.Normal),
                    HighCounters = x.Count(i => i.AlertLevel == MonitorRuleAlertLevel.High)
                });

            var result = new List<object>();

            // Steps one day at a time while that day's midnight is before now: with the example
            // above, the 4th through the 10th, seven entries. When now is exactly midnight,
            // today's entry is not produced.
            for (var date = startDate.Date; date < now; date = date.AddDays(1))
            {
                LevelCounters values;
                if (!incidentHistoryType.TryGetValue(date, out values))
                {
                    // Days without incidents still get an entry, holding a new LevelCounters.
                    values = new LevelCounters();
                }

                // The label uses the short date pattern "d" of BrowserCulture, so the text varies
                // with the client's locale.
                var text = string.Format(BrowserCulture, "{0:d}", date.Date);
                
                result.Add(new
                {
                    text,
                    value = values
                });
            }
            
            return new JsonNetResult(result, Formatting.None);
        }
        
        [HttpGet]
        public JsonResult GetTasksHistory()
        {
            Transaction.IsReadOnly = true;
            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            // Same seven-day window as GetIncidentsHistory, starting at midnight six days back.
            var now = DateTime.Now;
            var startDate = now.AddDays(-6).Date;
            var taskServer = daoFactory.Create<DaoTask>(Transaction);
            var tasksHistory = taskServer.GetTasksHistoryForDashboard(LoggedUser, groupId, agentId, startDate, now);
            var result = new List<object>();
           
            for (var date = startDate.Date; date < now; date = date.AddDays(1))
            {
                // Rows match by exact equality with the day's midnight, so a row is counted only
                // if its ScheduledDate has no time part; the whole history is scanned again for
                // each day.
                var dataOfDate = tasksHistory.Where(x => x.ScheduledDate == date).ToArray();
                // Each counter sums the Count column of that day's rows in one state. Example: two
                // Failed rows with counts 3 and 4 give a FailedCounter of 7; rows in any state not
                // listed here are not counted.
                var value = new TaskStateCounters
                {
                    PublishedCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Published).Sum(x => x.Count),
                    FailedCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Failed).Sum(x => x.Count),
                    ScheduledCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Scheduled).Sum(x => x.Count),
                    ProcessingCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Processing).Sum(x => x.Count),
                    CompletedCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Completed).Sum(x => x.Count),
                    StoppedCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Stopped).Sum(x => x.Count),
                    NotPersistedCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.NotPersisted).Sum(x => x.Count),
                    PartialFailedCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.PartialFailed).Sum(x => x.Count),
                    ObsoleteCounter = dataOfDate.Where(t => t.Status == TaskPoco.TaskResponseState.Obsolete).Sum(x => x.Count)
                };
                // Labels are formatted in the same way as in GetIncidentsHistory.
                var text = string.Format(BrowserCulture, "{0:d}", date.Date);
                result.Add(new
                {
                    text,
                    value
                });
            }
            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        public JsonResult GetFreeSpaceStatus()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            // The query yields one HealthStatus per device, so grouping by the value itself counts
            // the devices at each level.
            var devices = daoAgents.GetDevicesFreeSpaceLevelForDashboard(LoggedUser, groupId, agentId);

            var onOffStatusesCounters = devices
                .GroupBy(x => x)
                .ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();

            // Levels are emitted in declaration order, with 0 for levels that have no device.
            var onOffValues = Enum.GetValues(typeof(HealthStatus)).Cast<HealthStatus>().Distinct();
            foreach (HealthStatus healthStatus in onOffValues)
            {
                int count;
                if (!onOffStatusesCounters.TryGetValue(healthStatus, out count))
                {
                    count = 0;
                }

                // Unknown is left out only when its count is zero; every other level always
                // appears.
                if (healthStatus == HealthStatus.Unknown && count == 0) continue;

                result.Add(new
                {
                    text = healthStatus.StoredName(),
                    value = count
                });
            }

            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        public JsonResult GetCpuConsumptionStatus()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            // Same counting and filtering as GetFreeSpaceStatus, over CPU consumption levels.
            var devices = daoAgents.GetDevicesCpuConsumptionLevelForDashboard(LoggedUser, groupId, agentId);

            var onOffStatusesCounters = devices
                .GroupBy(x => x)
                .ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();

            var onOffValues = Enum.GetValues(typeof(HealthStatus)).Cast<HealthStatus>().Distinct();
            foreach (HealthStatus healthStatus in onOffValues)
            {
                int count;
                if (!onOffStatusesCounters.TryGetValue(healthStatus, out count))
                {
                    count = 0;
                }

                // As in GetFreeSpaceStatus, Unknown is dropped only when no device has it.
                if (healthStatus == HealthStatus.Unknown && count == 0) continue;

                result.Add(new
                {
                    text = healthStatus.StoredName(),
                    value = count
                });
            }

            return new JsonNetResult(result, Formatting.None);
        }

        [HttpGet]
        public JsonResult GetRamConsumptionStatus()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            // Same counting and filtering as GetFreeSpaceStatus, over RAM consumption levels.
            var devices = daoAgents.GetDevicesRamConsumptionLevelForDashboard(LoggedUser, groupId, agentId);

            var onOffStatusesCounters = devices
                .GroupBy(x => x)
                .ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();

            var onOffValues = Enum.GetValues(typeof(HealthStatus)).Cast<HealthStatus>().Distinct();
            foreach (HealthStatus healthStatus in onOffValues)
            {
                int count;
                if (!onOffStatusesCounters.TryGetValue(healthStatus, out count))
                {
                    count = 0;
                }

                // As in GetFreeSpaceStatus, Unknown is dropped only when no device has it.
                if (healthStatus == HealthStatus.Unknown && count == 0) continue;

                result.Add(new
                {
                    text = healthStatus.StoredName(),
                    value = count
                });
            }

            return new JsonNetResult(result, Formatting.None);
        }
        
        [HttpGet]
        public JsonResult GetSecurityStatus()
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }

            var daoAgents = daoFactory.Create<DaoAgent>(Transaction);
            // Each device row holds one SecurityStatus per setting; the six groupings below count
            // each setting separately over the same rows.
            var devices = daoAgents.GetSecurityForDashboard(LoggedUser, groupId, agentId);

            var antispywareCounters =
                devices.GroupBy(x => x.Antispyware).ToDictionary(x => x.Key, x => x.Count());

            var antivirusCounters =
                devices.GroupBy(x => x.Antivirus).ToDictionary(x => x.Key, x => x.Count());

            var autoUpdateCounters =
                devices.GroupBy(x => x.AutoUpdate).ToDictionary(x => x.Key, x => x.Count());

            var firewallCounters =
                devices.GroupBy(x => x.Firewall).ToDictionary(x => x.Key, x => x.Count());

            var internetSettingsCounters =
                devices.GroupBy(x => x.InternetSettings).ToDictionary(x => x.Key, x => x.Count());

            var uacControlCounters =
                devices.GroupBy(x => x.UACControl).ToDictionary(x => x.Key, x => x.Count());

            var result = new List<object>();
            
            // Entries follow a fixed order (Antispyware, Antivirus, AutoUpdate, Firewall,
            // InternetSettings, UACControl), each labelled by Utils.GetPropertyName from a
            // property expression.
            result.Add(new
            {
                text = Utils.GetPropertyName<DeviceSecurityDashboardPoco>(x => x.Antispyware),
                value = GetSecurityCounters(antispywareCounters)
            });

            result.Add(new
            {
                text = Utils.GetPropertyName<DeviceSecurityDashboardPoco>(x => x.Antivirus),
                value = GetSecurityCounters(antivirusCounters)
            });

            result.Add(new
            {
                text = Utils.GetPropertyName<DeviceSecurityDashboardPoco>(x => x.AutoUpdate),
                value = GetSecurityCounters(autoUpdateCounters)
            });

            result.Add(new
            {
                text = Utils.GetPropertyName<DeviceSecurityDashboardPoco>(x => x.Firewall),
                value = GetSecurityCounters(firewallCounters)
            });

            result.Add(new
            {
                text = Utils.GetPropertyName<DeviceSecurityDashboardPoco>(x => x.InternetSettings),
                value = GetSecurityCounters(internetSettingsCounters)
            });

            result.Add(new
            {
                text = Utils.GetPropertyName<DeviceSecurityDashboardPoco>(x => x.UACControl),
                value = GetSecurityCounters(uacControlCounters)
            });

            return new JsonNetResult(result, Formatting.None);
        }

        /// <summary>
        /// Maps Ok to Good, Warning to Poor, Error to NotMonitored and Unknown to Unknown; a status
        /// missing from data gives 0, and any other key in data is ignored. Example: {Ok: 5, Error:
        /// 1} gives 5, 0, 1 and 0.
        /// </summary>
        private SecurityCounters GetSecurityCounters(IDictionary<SecurityStatus, int> data)
        {
            return new SecurityCounters
            {
                GoodCounters = data.TryGetValue(SecurityStatus.Ok, out int goodCounters) ? goodCounters : 0,
                PoorCounters = data.TryGetValue(SecurityStatus.Warning, out int poorCounters) ? poorCounters : 0,
                NotMonitoredCounters = data.TryGetValue(SecurityStatus.Error, out int notMonitoredCounters) ? notMonitoredCounters : 0,
                UnknownCounters = data.TryGetValue(SecurityStatus.Unknown, out int unknownCounters) ? unknownCounters : 0
            };
        }

        [HttpGet]
        public JsonResult GetSmartStatus()
        {
            Transaction.IsReadOnly = true;

            // Unlike the other actions, no breadcrumb is read; only the user's group scope limits
            // the devices.
            var agentDao = daoFactory.CreateDaoAgent(Transaction);
            var userScope = daoFactory.CreateDaoGroupManual(Transaction).GetUserScope(LoggedUser, false);
            // Each row is an object array: row[0] is a status text or null, and row[1] is its
            // count.
            var resultSet = agentDao.CountDeviceBySmartStatus(userScope, LoggedUser);

            var resultDictionary = new Dictionary<string, int>();

            foreach (object[] row in resultSet)
            {
                // Keeps the segment after the first '-' or '|', and turns a null status into
                // "UNKNOWN". Example: "X-OK" gives "OK" and "A|FAIL|B" gives "FAIL". A non-null
                // value needs at least one separator, or indexing element 1 throws.
                string status = row[0] != null ? (row[0]).ToString().Split(new[] { '-', '|' })[1] : "UNKNOWN";

                // The direct cast needs row[1] to be a boxed int; any other numeric type throws
                // InvalidCastException.
                int statusCount = (int)row[1];

                // Several rows can reduce to the same segment, so their counts are merged under
                // one key.
                if (resultDictionary.ContainsKey(status))
                {
                    resultDictionary[status] += statusCount;
                }
                else
                {
                    resultDictionary.Add(status, statusCount);
                }
            }

            // Sums every status except OK and UNKNOWN, compared without regard to case through
            // ToUpper; keys differing only in case stay separate but are both summed. Example: OK
            // 4, FAIL 2, Fail 3 and UNKNOWN 1 give 5. With an empty dictionary the Any check
            // yields 0, as Sum would.
            var count = resultDictionary.Any() ? resultDictionary.Where(status => status.Key.ToUpper() != "OK" && status.Key.ToUpper() != "UNKNOWN").Sum(status => status.Value) : 0;

            // Returns a bare number rather than a {text, value} list; AllowGet is required because
            // MVC's Json refuses GET requests by default.
            return Json(count, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Shared by the opened and closed incident actions: it marks the transaction read-only,
        /// resolves the same agent-then-non-root-group scope as the other actions, and asks the
        /// incident DAO for incidents with the given status.
        /// </summary>
        private IList<Miletia.Dao.Repository.Monitoring.IncidentDetails> GetIncidentsByStatus(IncidentManagementStatus status)
        {
            Transaction.IsReadOnly = true;

            var rootGroup = daoFactory.Create<DaoGroupManual>(Transaction).GetRootGroup();

            Guid agentId = Guid.Empty;
            int? groupId = null;

            if (DataSession.BreadcrumbAgent != null)
            {
                agentId = DataSession.BreadcrumbAgent.Value;
            }
            else
            {
                if (DataSession.BreadcrumbGroup != null)
                {
                    if (DataSession.BreadcrumbGroup != (rootGroup?.Id))
                    {
                        groupId = DataSession.BreadcrumbGroup.Value;
                    }
                }
            }
            var daoIncidentManagement = daoFactory.Create<DaoIncidentManagement>(Transaction);
            return daoIncidentManagement.GetIncidentsForDashboard(LoggedUser, groupId, agentId, status);
        }
    }
}
