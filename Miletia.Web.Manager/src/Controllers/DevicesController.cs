/*
 * Serves the device list screen. It moves agents between manual groups. It builds, edits, saves
 * and pages each user's device-list reporting query. It also supplies column, filter and
 * autocomplete metadata to the client grid. The user's working query is kept between requests:
 * GetCurrentQuery reads it and AddQueryToUserSession writes it back after every column, filter or
 * order edit, so the edit actions always work on whatever query an earlier GetDevicesListPoco or
 * save placed there. Grid reads go through the GetData override, which stacks scope, Android,
 * group, grid and sort filters onto a QueryBuilderAgent before GetDevicesList cuts one page from
 * it. Saved views persist through the reporting DAO, and quick export passes the current query to
 * the inherited export path through a field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NHibernate.Criterion;
using Miletia.AccountEngine;
using Miletia.AndroidDevicesManagement;
using Miletia.BaseConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Manager.CustomField;
using Miletia.Common.Manager.UserDataCache;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Monitoring;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common;
using Miletia.Manager.Common.AdvancedSelect;
using Miletia.Manager.Common.Event;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity;
using Miletia.Manager.Dispatcher;
using Miletia.Manager.Engine;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.UISettings;
using Miletia.Manager.PluginsEngine;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.ReportingEngine.Builders.CustomTypes;
using Miletia.ReportingEngine.Grid;
using Miletia.ReportingEngine.Groups;
using Miletia.ReportingEngine.Old;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using Miletia.ReportingEngine.Templates;
using Miletia.SchedulingEngine;
using Property = Miletia.ReportingEngine.Builders.Property;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// All actions share the inherited daoFactory and Transaction. The group-id arguments use a few
    /// reserved values that the actions agree on: -1 applies no group filter, -2 means the agents
    /// selected in the session, -3 passes a flag to LimitQueryToUserScope, and 0 means agents with
    /// no group.
    /// </summary>
    public class DevicesController : WebController
    {
        #region Json result classes
        /// <summary>
        /// Shape of one entry in the JSON array that the GET GetData action decodes from the first
        /// propvalues string. Each entry becomes one equality filter.
        /// </summary>
        public class JsonGroupValue
        {
            public int group { get; set; }
            /// <summary>
            /// Compared against the literal text "Null value", which is turned into a null filter
            /// value. Any other text is used as is.
            /// </summary>
            public string value { get; set; }
            /// <summary>
            /// Used directly as the filter's property path on the agent query.
            /// </summary>
            public string name { get; set; }
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Holds the query captured by DevicesQuickExport so that the GetReportingQuery override
        /// can hand it to the export. It is assigned only in that action, so the override reads
        /// what the current export request stored.
        /// </summary>
        private ReportingPoco _quickExportReportingPoco;
        
        #endregion

        public DevicesController() : base(null)
        {
        }

        #region Actions

        /// <summary>
        /// Moves each listed agent into groupId, where 0 clears its groups. Every agent is checked
        /// first. Accepted agents get the whole ancestor chain loaded and raise a change event, and
        /// those that actually changed group feed the automatic-policy trigger. The response holds
        /// a localized summary plus a count per rejection reason.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [Authorize(Roles = "deviceGroups_right")]
        public JsonResult UpdateGroup(IEnumerable<Guid> agentIdentifiers, int groupId)
        {
            // All four DAOs are created on the same Transaction, so the group reads and the agent
            // changes below go through one session.
            var daoGroupActiveDirectory = daoFactory.CreateDaoGroupActiveDirectory(Transaction);
            var daoGroupManual = daoFactory.CreateDaoGroupManual(Transaction);
            var daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction, null);
            var agentDao = daoFactory.CreateDaoAgent(Transaction);
    
            // Counts rejected agents per reason. A reason is added only in the rejection branch,
            // so None never appears as a key.
            IDictionary<AgentMoveErrorReasons, uint> errors = new Dictionary<AgentMoveErrorReasons, uint>();

            // group can be null, for example when moving to unassigned. Every later use guards for
            // that: the trigger gets a null TargetGroup, policies are skipped, -1 is passed to
            // conformity, and the message uses the localized Unassigned label.
            var group = (GroupManual)daoGroupManual.Get(groupId);
            // The trigger data stores clones of the target group, of each moving agent and of that
            // agent's previous group. These are taken before LoadGroups or ClearGroups run, so the
            // policy engine receives the pre-move state rather than the mutated live objects.
            var autoInGroupTriggerData  = new AgentInGroupTriggerData()
                                          {
                                              TargetGroup = group != null ? group.Clone<GroupManual>() : null,
                                              AgentCurrentGroupDictionary = new Dictionary<int, GroupManual>()
                                          };
            // Ancestor chain from root to target. Its Last() element is the target group used in
            // the "did it change" test, and the whole list is what LoadGroups receives.
            var groupsToUpdate = GetGroupsToUpdate(group);
            var agentsToMove = new List<AgentPoco>();
            
            // Each agent ends with at most one reason. The checks run in order and later
            // assignments overwrite earlier ones. For example, an Android agent that is also out
            // of scope is counted only under OutOfScope.
            foreach (var agentIdentifier in agentIdentifiers)
            {
                var agent = agentDao.Get(agentIdentifier);
                var errorToAdd = AgentMoveErrorReasons.None;
                // Android agents may not enter an Active Directory group and need the Android
                // engine's approval for any target. When no engine exists every Android move is
                // rejected, and when both Android checks fail the enterprise reason wins because
                // it is assigned second.
                if (agent.OSFamily == OSFamily.Android)
                {
                    if (group is GroupActiveDirectory)
                    {
                        errorToAdd = AgentMoveErrorReasons.AndroidCannotBeInActiveDirectory;
                    }
                    // CanMoveDeviceToTargetGroup receives the live transaction and the
                    // manual-group DAO, so its decision is made against the same session as the
                    // move itself.
                    if (_androidEngine == null || !_androidEngine.CanMoveDeviceToTargetGroup(Transaction, daoGroupManual, agent, group))
                    {
                        errorToAdd = AgentMoveErrorReasons.AndroidCannotBeMovedOutsideEnterprise;
                    }
                }
                else if (group is GroupActiveDirectory)
                {
                    // For non-Android agents dropped on an Active Directory group, the agent's own
                    // AD path decides the real destination. The root name taken from the path
                    // locates the AD root group, and the deepest matching AD group below it
                    // becomes the target.
                    var adPath = daoGroupActiveDirectory.GetAdPath(agent.Id);
                    if(adPath != null && !string.IsNullOrWhiteSpace(adPath.Path))
                    {
                        var adRootName = ADGroupUtils.GetRootADname(adPath.Path);
                        var adGroup = daoGroupActiveDirectory.GetADRootGroupFromName(adRootName);
                        if (adGroup != null)
                        {
                            // LastOrDefault with a non-null predicate picks the last non-null
                            // group that GetAdGroupsForAgent yields for this path. If none is
                            // found, the agent is rejected with CannotDndAdGroup.
                            var adAgentGroup = ADGroupUtils.GetAdGroupsForAgent(adPath.Path, adGroup).LastOrDefault(ag => ag != null);
                            if (adAgentGroup != null)
                            {
                                // group, groupId and groupsToUpdate are all replaced together.
                                // This keeps the scope check, the Last() comparison and LoadGroups
                                // consistent with the AD group actually chosen.
                                group = adAgentGroup;
                                groupId = group.Id;
                                groupsToUpdate = GetGroupsToUpdate(group);
                            }
                            else
                            {
                                errorToAdd = AgentMoveErrorReasons.CannotDndAdGroup;
                            }
                        }
                        else
                        {
                            errorToAdd = AgentMoveErrorReasons.CannotDndAdGroup;
                        }
                    }
                    else
                    {
                        // A missing AD path record and a blank path are both reported under the
                        // separate empty-path reason.
                        errorToAdd = AgentMoveErrorReasons.CannotDndAdGroupEmptyPath;
                    }
                }
                // Runs for every agent, Android or not, against the current value of group, which
                // may be the AD group chosen above or null.
                if (daoMonitoringRuleAssigned.IsOutOfScope(group, agent, null))
                {
                    errorToAdd = AgentMoveErrorReasons.OutOfScope;
                }
                
                if (errorToAdd == AgentMoveErrorReasons.None)
                {
                    // Only agents whose current group differs from the target are recorded for the
                    // policy trigger. Re-dropping an agent onto its own group still reloads its
                    // groups and raises the change event, but fires no policy for it.
                    if (agent.Group != groupsToUpdate.Last())
                    {
                        var agentClone = agent.Clone();
                        autoInGroupTriggerData.AgentsList.Add(agentClone);
                        var currentGroup = agent.Group;
                        var currentGroupClone = currentGroup?.Clone();
                        // The key is agent.Id and the value is a clone of the old group, or null
                        // for an agent that had none.
                        autoInGroupTriggerData.AgentCurrentGroupDictionary.Add(agent.Id, currentGroupClone);
                    }

                    // Captured before ClearGroups or LoadGroups alter the agent, so the event
                    // receives the previous group alongside the updated agent.
                    var previousGroup = agent.Group; // needed for event
                    // Checks groupId rather than group, so an explicit 0 always clears memberships
                    // instead of loading the single-null list that GetGroupsToUpdate returns for a
                    // null group.
                    if (groupId == 0)
                    {
                        agent.ClearGroups();
                    }
                    else
                    {
                        agent.LoadGroups(groupsToUpdate);
                    }
                    
                    // The event fires for every accepted agent, including ones whose group did not
                    // change.
                    AgentGroupChangedEvent.AgentGroupChange(this, agent, previousGroup);
                    agentsToMove.Add(agent);
                }
                else
                {
                    // Increments the existing count or starts it at 1. For example, three
                    // out-of-scope agents end as OutOfScope → 3.
                    if (errors.ContainsKey(errorToAdd))
                    {
                        errors[errorToAdd]++;
                    }
                    else
                    {
                        errors.Add(errorToAdd, 1);
                    }
                }
            }

            // The policy engine runs only when there is a real target group and at least one agent
            // changed group. A null result from PerformTriggerData publishes nothing.
            if (group != null && autoInGroupTriggerData.AgentsList.Count > 0)
            {
                var policies = AutomaticPoliciesEngine.PerformTriggerData(Transaction, autoInGroupTriggerData, -1);
                if (policies != null)
                {
                    Publisher.PublishPoliciesCommands(Transaction, policies);
                }
            }

            // -1 is the parent id handed to the conformity update when the move targets no group.
            var groupParentId = group != null ? group.Id : -1;
            // Deferred to TransactionCommitted. The conformity recomputation for the moved agent
            // ids and the async group refresh therefore run only after the commit, and the closure
            // captures agentsToMove and groupParentId as they stand at the end of this method.
            Transaction.TransactionCommitted += () =>
                                                {
                                                    ConformityEngine.Instance.UpdateConformityInsideOneManualGroup("MoveDevicesToGroup",
                                                        (agentsToMove.Select(x => x.Id).ToList()), -1, groupParentId);
                                                    _asyncEngine.RefreshGroups();
                                                };

            // Falls back to the localized Unassigned label when the target group is null.
            var groupName = group?.Name ?? Localization.Instance["GroupsController_Unassigned"];
            // The counts are summed as long, then converted. Convert.ToUInt32 throws rather than
            // wrapping if the total ever exceeded the uint range. For example, two OutOfScope plus
            // one CannotDndAdGroup gives 3.
            var totalErrors = Convert.ToUInt32(errors.Sum(x => (long)x.Value));
            // 0 errors gives a null message (full success), 1 uses the singular format with the
            // group name, and any larger total uses the plural format with the count. For example,
            // 3 becomes the "Several" text with 3 and the group name.
            var message = totalErrors switch
                          {
                              0 => null,
                              1 => string.Format(Localization.Instance["MoveDevices_Error"], groupName),
                              _ => string.Format(Localization.Instance["MoveDevices_Error_Several"], totalErrors, groupName)
                          };

            // errorKeys is the per-reason dictionary. Its enum is declared with
            // StringEnumConverter and EnumMember values, so the client receives string identifiers
            // rather than numbers.
            return new JsonNetResult(new
            {
                message,
                errorKeys = errors
            });
        }

        /// <summary>
        /// Walks Parent links upward, inserting each ancestor at the front. For a target C with
        /// parent B under root A, the result is [A, B, C]. A null group gives a one-element list
        /// holding null.
        /// </summary>
        private IList<GroupManual> GetGroupsToUpdate(GroupManual group)
        {
            var result = new List<GroupManual>
                         {
                             group
                         };
            if (group != null)
            {
                while (group.Parent != null)
                {
                    result.Insert(0, group.Parent);
                    group = group.Parent;
                }
            }
            return result;
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult DevicesListSelected()
        {
            // -2 is the group id that GetData and GetDevicesList treat as "only the agents
            // selected in the session", so this view reuses DevicesList in that mode.
            ViewData.Add("Group", -2);
            return PartialView("DevicesList");
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult DevicesList()
        {
            return PartialView();
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult CustomFieldsColumns()
        {
            // Per-user custom-field column definitions for the column picker. The same GetData
            // call, with false as the second argument, feeds the description lookup in
            // GetColumnsData.
            var customData = QueryBuilderCustomField.CustomFieldColumns.GetData(LoggedUser.Id, true);
            return PartialView(customData);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult MonitoringRulesColumns()
        {
            // Per-user monitoring-rule columns, built the same way as the custom-field columns
            // above.
            var monitoringRuleData = QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns.GetData(LoggedUser.Id, true);
            return PartialView(monitoringRuleData);
        }
        
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult ConformityColumns()
        {
            // Per-user conformity columns. GetColumnsData looks up their descriptions by matching
            // Name against a property's localization key.
            var conformityData = QueryBuilderConformity.ConformityColumns.GetData(LoggedUser.Id, true);
            return PartialView(conformityData);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetLayouts()
        {
            // Selects Agent requests that are viewable and have no Criteria, which the shown code
            // treats as layouts. GetFilters keeps the opposite set.
            IList<Criterion> criteria = new List<Criterion>
                {
                    new()
                    {
                        Field = "Viewable",
                        Operator = CriterionOperator.Equals,
                        Value = "true"
                    },
                    new()
                    {
                        Field = "Criteria",
                        Operator = CriterionOperator.Equals,
                        Value = null
                    }
                };
            // The "as" cast turns any response that is not a ValidResponse into null, so the
            // client then receives null data instead of an error.
            ValidResponse response = Reporting.GetRequests(daoFactory, Transaction, "Agent", criteria, false) as ValidResponse;
            return Json(response?.Data, JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetFilters(string selectedLayoutName)
        {
            var daoRequest = daoFactory.CreateDaoRequest(Transaction);
            // An unknown layout name leaves entity as an empty string, and the request lookup then
            // runs against that empty entity.
            var layout = daoRequest.Get(selectedLayoutName);
            var entity = layout?.Entity ?? string.Empty;

            // The criterion is the inverse of "Criteria equals null", so only requests that do
            // carry criteria are returned for the layout's entity.
            var types = new List<Criterion>
                      {
                          new()
                          {
                              Field = "Criteria",
                              Inverse = true,
                              Operator = CriterionOperator.Equals,
                              Value = null
                          }
                      };
    
            var response = Reporting.GetRequests(daoFactory, Transaction, entity, types, false) as ValidResponse;
            return Json(response?.Data, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Chooses the query the device list will show, re-checks its columns for the user and
        /// stores it as the user's current query. A template identifier starts from a fresh example
        /// query, and a non-zero queryId that differs from the current one loads that saved view.
        /// revertChanges reloads the saved view and discards session edits.
        /// </summary>
        private ReportingPoco GetDevicesListPoco(int queryId, string templateIdentifier = null, bool revertChanges = false)
        {
            var isTemplate = !string.IsNullOrEmpty(templateIdentifier);
            var currentPoco = isTemplate ? GetDeviceListFromExemple(templateIdentifier) : GetCurrentQuery(User.Identity.Name);
            // && binds tighter than ||. A reload happens either when a non-template request asks
            // to revert, or when a specific queryId is requested and the current query is missing
            // or has another id. For example, a session holding view 7 with queryId 12 loads 12,
            // while queryId 0 keeps the session query.
            if (!isTemplate && revertChanges || (queryId != 0 && (currentPoco == null || currentPoco.Id != queryId)))
            {
                ReportingPoco reportingPoco = daoFactory.CreateDaoReporting(Transaction).Get(queryId);
                if (reportingPoco != null && reportingPoco.Query is ReportingQuery query)
                {
                    // A freshly loaded saved view is column-checked for this user and marked
                    // unmodified, since it matches what is stored.
                    DevicesListColumnsUtils.CheckCurrentDevicesListReportingPoco(this.LoggedUser.Id, reportingPoco);
                    query.Modified = false;
                }
                // A failed load leaves currentPoco null, which the default-query block below then
                // handles.
                currentPoco = reportingPoco;
            }
            else if (currentPoco != null)
            {
                // The session query also gets its columns re-checked for the user on every load,
                // so column definitions that no longer apply are corrected before display.
                DevicesListColumnsUtils.CheckCurrentDevicesListReportingPoco(this.LoggedUser.Id, currentPoco);
            }

            if (currentPoco == null)
            {
                // With no query available, a new unsaved query is built. The Android variant is
                // used only while the Android engine exists and reports IsRunning, and the
                // Conformity property is added to it.
                ReportingQuery query = _androidEngine == null || !_androidEngine.IsRunning ? new DevicesListQuery() : new AndroidDevicesListQuery();
                query.Properties.Add(new QueryProperty("Conformity", false));
                currentPoco = new ReportingPoco
                {
                    ForDevicesList = true,
                    Query = query
                };
            }
            
            // Written back even when nothing changed, so the column check and any newly built
            // default become the query that later edit actions read.
            AddQueryToUserSession(currentPoco, "");

            return currentPoco;
        }

        /// <summary>
        /// Maps the example identifiers that GetTemplates advertises to new unsaved queries flagged
        /// for the devices list. Any other identifier returns null, and GetDevicesListPoco then
        /// behaves as if no query was stored. New examples must be added both here and in the
        /// GetTemplates list.
        /// </summary>
        private ReportingPoco GetDeviceListFromExemple(string templateIdentifier)
        {
            ReportingPoco reportingPoco = null;
            if (!string.IsNullOrEmpty(templateIdentifier))
            {
                switch (templateIdentifier)
                {
                    case "QueryTemplate_DevicesListCheckInInfo":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListCheckInInfoQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListHardwareInfo":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListHardwareInfoQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListTaskStatusInfo":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListTaskStatusInfoQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListSoftwareInfo":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListSoftwareInfoQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListEnrolledSince24Hours":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListEnrolledSince24HoursQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListOfflineSinceMore24Hours":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListOfflineSinceMore24HoursQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListLastInventorySinceMore24Hours":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListLastInventorySinceMore24HoursQuery()
                        };
                        break;
                    case "QueryTemplate_DevicesListPatchManagement":
                        reportingPoco = new ReportingPoco
                        {
                            ForDevicesList = true,
                            Query = new DevicesListPatchManagementQuery()
                        };
                        break;
                }
            }
            return reportingPoco;
        }
        
        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetProperties()
        {
            IDictionary<string, Property> properties = null;
            // Returns the full property dictionary of an agent query for this user.
            var queryBuilder = new QueryBuilderAgent(Transaction.Session, LoggedUser.Id);
            properties = queryBuilder.Properties;
            if (ExcludeAndroidAgents)
            {
                // Drops the whole Android branch when ExcludeAndroidAgents is set, matching the
                // filtering in GetColumnsData.
                properties.Remove("Android");
            }
            return new JsonResult {Data = properties, JsonRequestBehavior = JsonRequestBehavior.AllowGet};
        }
        
        /// <summary>
        /// Builds, without executing, the filtered and ordered agent query for the grid. The layers
        /// are grid filters, user scope, Android restrictions, the group selection by groupId,
        /// propvalues grouping filters, and finally the sort taken from sidx and sord.
        /// GetDevicesList then samples one page from the returned builder.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [Authorize(Roles = "multiView_right")]
        protected override IQueryBuilder GetData(ReportingQuery query, string sidx, string sord, string[] filters, string[] propvalues, int groupId = -1)
        {
            // The grid query only reads, so the session is switched to read-only before any query
            // is built.
            Transaction.DefaultReadOnly = true;
            var groupDao = daoFactory.CreateDaoGroup(Transaction);
            var queryBuilder = new QueryBuilderAgent(Transaction.Session, query, LoggedUser.Id);
            var gridAdapter = new GridAdapter();
            // Column filters typed in the grid header. A null result means none were sent.
            var gridFilters = gridAdapter.ExtractGridFilters(filters);
            if (gridFilters != null)
            {
                IQueryFilter queryFilter = gridAdapter.ExtractQueryFilter(gridFilters);
                queryBuilder.AddFilter(queryFilter);
            }

            // The scope restriction takes true only for groupId -3. No other value sets that flag.
            LimitQueryToUserScope(queryBuilder, LoggedUser, groupId == -3);

            ApplyAndroidRestrictions(queryBuilder);
            
            // The id is looked up even for reserved values such as -1 or -2, and only the branches
            // below decide whether the result is used.
            var group = (Group)groupDao.Get(groupId);
            
            var groupAdapter = new GroupAdapter();
            // True only for an auto group with no parent. Such a group is filtered by its own
            // definition, while -1 and -3 add no group filter at all.
            var isDeviceGroupAuto = group is GroupAuto && ((GroupDynamic)(group as GroupAuto)).Parent == null;
            // Apply on agents of the selected group
            if (groupId == -1 || groupId == -3 || isDeviceGroupAuto)
            {
                if (isDeviceGroupAuto)
                {
                    IQueryFilter groupFilter = groupAdapter.ExtractGroupFilter(group, true);
                    queryBuilder.AddFilter(groupFilter);
                }
            }
            else if (groupId == -2)
            {
                // -2 restricts the rows to the agent identifiers kept in the session selection. An
                // empty selection produces a filter on an empty array.
                var selectedAgent = GetCurrentAgentInfos();
                queryBuilder.AddFilter<AgentPoco, Guid>("AgentIdentifier", selectedAgent.ToArray());
            }
            else
            {
                // 0 with no matching group means agents without any group. Every other id filters
                // on that group via ExtractGroupFilter with true as its second argument.
                IQueryFilter groupFilter = group == null && groupId == 0 ? groupAdapter.ExtractNoGroupFilter() : groupAdapter.ExtractGroupFilter(group, true);
                queryBuilder.AddFilter(groupFilter);
            }

            // propvalues carries grouping selections from the client, which are resolved into a
            // query filter with help from the group DAO.
            var groupFilters = groupAdapter.ExtractGroupFilters(propvalues);
            if (groupFilters != null)
            {
                IQueryFilter queryFilter = groupAdapter.ExtractQueryFilter(groupDao, groupFilters);
                queryBuilder.AddFilter(queryFilter);               
            }

            if (sidx != string.Empty)
            {
                // Only the last comma-separated sort key is used. For example, "Name, MachineName"
                // sorts by MachineName, and a trailing comma leaves an empty key, so no order is
                // set.
                sidx = sidx.Split(',').Last().Trim();
                if (sidx != string.Empty)
                {
                    // Only the exact lowercase "asc" sorts ascending. Any other value, including
                    // "ASC", sorts descending.
                    var dir = sord.Equals("asc") ? QueryOrder.Type.Asc : QueryOrder.Type.Desc;
                    var order = new QueryOrder {Property = sidx, OrderType = dir};
                    queryBuilder.SetOrders(order);
                }
            }
            return queryBuilder;
        }

        /// <summary>
        /// Adds a column to the user's current query. It returns true only when the column was
        /// added; a null property, a duplicate, or any exception returns false.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult AddColumnToDevicesList(string property, string alias = null, bool hidden = false, bool needJoin = true)
        {
            JsonResult result = null;
            try
            {
                if (property != null)
                {
                    ReportingPoco poco = GetCurrentQuery(User.Identity.Name);
                    ReportingQuery query = poco.Query as ReportingQuery;
                    // A column counts as a duplicate only if both the property and the Hidden flag
                    // match. The same property can therefore exist once visible and once hidden.
                    if(query != null && !query.Properties.Exists(x => x.Property == property && x.Hidden == hidden))
                    {
                        // The client sends the alias URL-encoded and may send the literal
                        // "undefined". For example, "Disk%20size" becomes "Disk size", and a blank
                        // or "undefined" alias becomes empty.
                        if (!string.IsNullOrWhiteSpace(alias) && alias != "undefined")
                        {
                            alias = HttpUtility.UrlDecode(alias);
                        }
                        else
                        {
                            alias = string.Empty;
                        }
                        
                        query.Properties.Add(new QueryProperty(property, alias){Hidden = hidden, NeedJoin = needJoin});
                        // Modified marks the session query as differing from its saved form.
                        // Loading a saved view and saving a new one both reset this flag.
                        query.Modified = true;
                        AddQueryToUserSession(poco, "");
                        result = Json(true, JsonRequestBehavior.AllowGet); 
                    }
                    else
                    {
                        result = Json(false, JsonRequestBehavior.AllowGet); 
                    }
                }
                else
                {
                    result = Json(false, JsonRequestBehavior.AllowGet); 
                }
            }
            catch (Exception)
            {
                result = Json(false, JsonRequestBehavior.AllowGet); 
            }
            return result;
        }

        /// <summary>
        /// Removes the visible columns for a property from the current query, then lets the query
        /// drop properties it no longer needs. Hidden columns with the same property are kept.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult DeleteColumnToDevicesList(string property)
        {
            if (string.IsNullOrWhiteSpace(property))
            {
                return Json(false, JsonRequestBehavior.AllowGet);
            }
            bool result = false;

            try
            {
                var poco = GetCurrentQuery(User.Identity.Name);
                if (poco.Query is ReportingQuery query)
                {
                    // ToArray materializes the matches first, so removing them does not change the
                    // list while it is being enumerated.
                    var selectedProperties = query.Properties.Where(x => x.Property == property && x.Hidden == false).ToArray();
                    foreach (var selectedProperty in selectedProperties)
                    {
                        query.Properties.Remove(selectedProperty);
                    }

                    query.RemoveNoMoreNeededProperties();

                    query.Modified = true;
                    AddQueryToUserSession(poco, "");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported to the client as false.
                Logger.GetLogger(this).Error(ex);
            }

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns detail rows for one agent from one of four entities, chosen by poco, with
        /// MachineName plus every field under property. filter holds extra equality filters as
        /// "a=b&amp;c=d". Any other poco value returns null data.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetExtendedData(string poco, string agentIdentifier, string property, string filter = null)
        {
            IList<object> data = null;
            // Pairs are split on '&'. Each pair must contain exactly one '=', and others are
            // skipped. For example, "Status=1&Name" yields only a Status = "1" filter.
            var filters = filter?.Split('&');
            if (poco == "Agent")
            {
                var queryBuilder = new QueryBuilderAgent(Transaction.Session);
                // Only the Agent branch applies the user-scope restriction before querying.
                LimitQueryToUserScope(queryBuilder, LoggedUser, false);
                // $"{property}.*" asks the builder for all fields under the given property path,
                // next to MachineName aliased for display.
                queryBuilder.SetProperties(new QueryProperty("MachineName", "MachineName"), new QueryProperty($"{property}.*", true));
                queryBuilder.AddFilter(new QueryValueFilter { Property = "AgentIdentifier", Value = agentIdentifier });

                if (filters != null)
                {
                    foreach (var propertyFilter in filters)
                    {
                        var propertyAndValue = propertyFilter.Split('=');
                        if (propertyAndValue.Length == 2)
                        {
                            queryBuilder.AddFilter(new QueryValueFilter { Property = propertyAndValue[0], Value = propertyAndValue[1] });
                        }
                    }
                }

                data = queryBuilder.GetData<object>();
            }
            else if (poco == "TaskAssigned")
            {
                QueryBuilder<TaskAssignedPoco> queryBuilder = new QueryBuilderTaskAssigned(Transaction.Session);
                queryBuilder.SetProperties(new QueryProperty("Agent.MachineName", "MachineName"), new QueryProperty($"{property}.*", true));
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Agent.AgentIdentifier", Value = agentIdentifier });
                // Task rows are limited to tasks that are not hidden, not removed and not
                // acknowledged, each compared with 0.
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Task.Hidden", Value = 0 });
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Task.Removed", Value = 0 });
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Task.Acknowledgement", Value = 0 });

                if (filters != null)
                {
                    foreach (var propertyFilter in filters)
                    {
                        var propertyAndValue = propertyFilter.Split('=');
                        if (propertyAndValue.Length == 2)
                        {
                            queryBuilder.AddFilter(new QueryValueFilter { Property = propertyAndValue[0], Value = propertyAndValue[1] });
                        }
                    }
                }
                
                data = queryBuilder.GetData<object>();
            }
            else if (poco == "MonitoringRuleAssigned")
            {
                QueryBuilder<MonitoringRuleAssignedPoco> queryBuilder = new QueryBuilderMonitoringRuleAssigned(Transaction.Session);
                queryBuilder.SetProperties(new QueryProperty("Agent.MachineName", "MachineName"), new QueryProperty($"{property}.*", false));
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Agent.AgentIdentifier", Value = agentIdentifier });
                queryBuilder.AddFilter(new QueryValueFilter { Property = "MonitoringRule.Removed", Value = 0 });
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Removed", Value = 0 });
                // Only non-removed assignments of non-removed rules are kept, and
                // application-event rules are excluded through an inverse filter on the type.
                queryBuilder.AddFilter(new QueryValueFilter { Property = "MonitoringRule.Type", Value = (int)MonitorRuleTypeAlert.AppEvent, Inverse = true });

                data = queryBuilder.GetData<object>();
            }
            else if (poco == "PluginsAgentPlugin")
            {
                QueryBuilder<PluginAgentPluginPoco> queryBuilder = new QueryBuilderPluginsAgentPlugin(Transaction.Session);
                queryBuilder.SetProperties(new QueryProperty("Agent.MachineName", "MachineName"), new QueryProperty($"{property}.*", false));
                queryBuilder.AddFilter(new QueryValueFilter { Property = "Agent.AgentIdentifier", Value = agentIdentifier });

                data = queryBuilder.GetData<object>();
            }

            return Json(data, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Makes the current query the user's default view, or clears the default when cancel is
        /// true. Only a saved query (non-zero Id) is persisted. For an unsaved one the response
        /// keeps viewid -1.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult SetCurrentDevicesListAsDefaut(bool cancel = false)
        {
            // Default response used when the query has Id 0. It also applies when the session has
            // no query, which gives the error result.
            object result = new {success = true, viewid = -1};
            var poco = GetCurrentQuery(User.Identity.Name);
            if (poco != null)
            {
                using (var daoContext = DaoContext.Create(daoFactory, Transaction))
                {
                    var daoUser = daoContext.Create<DaoUser>();

                    // Assigned before the Id test, so for an unsaved query the in-memory user
                    // holds it while nothing is written.
                    LoggedUser.DefaultDevicesListView = poco;
                    if (poco.Id != 0)
                    {
                        if (cancel)
                        {
                            LoggedUser.DefaultDevicesListView = null;
                        }
                        daoUser.SaveOrUpdate(LoggedUser);
                        // isDefaultView reports the state just saved: true after setting, false
                        // after cancelling.
                        result = new {success = true, isDefaultView = !cancel, viewid = poco.Id};
                    }
                }
            }
            else
            {
                result = new {success = false, error = Localization.Instance["CustomDevicesList_UnknownUser"]};
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }
        
        /// <summary>
        /// Saves the current query. It overwrites the saved view when the user owns it and saveAs
        /// is false; otherwise it creates a new view named name, refusing names this user already
        /// has. Every outcome is reported as a success flag with an optional localized error.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult SaveCurrentDevicesList(string name, bool share = false, bool saveAs = false)
        {
            object result = new {success = true};
            var poco = GetCurrentQuery(User.Identity.Name);
            if (poco != null)
            {
                try
                {
                    var dao = daoFactory.CreateDaoReporting(Transaction);
                    var userDao = daoFactory.CreateDaoUser(Transaction);
                    UserPoco userPoco = userDao.GetByName(User.Identity.Name);
                    if (userPoco != null)
                    {
                        // Begin and Commit bracket the writes explicitly, so both the update path
                        // and the new-view path are committed here. An exception skips the commit
                        // and reaches the catch.
                        Transaction.Begin(false);
                        // Overwrite applies to a saved query (Id not 0) that has no owner or is
                        // owned by the caller, unless saveAs forces a copy. A view shared by
                        // another user therefore always takes the new-name path.
                        if (poco.Id != 0 && (poco.User == null || userPoco.Id == poco.User?.Id) && saveAs == false)
                        {
                            if (dao.Exists(poco.Id))
                            {
                                dao.Update(poco);
                            }
                            else
                            {
                                // The stored row no longer exists, so Id is reset to 0 and Save
                                // inserts it as a new row.
                                poco.Id = 0;
                                dao.Save(poco);
                            }
                        }
                        else if (!dao.AlreadyExists(name, userPoco))
                        {
                            // The shared Query object is marked unmodified before being attached
                            // to the new view, so the session and the saved copy both show no
                            // pending changes.
                            poco.Query.Modified = false;

                            ReportingPoco saveReportingPoco = new ReportingPoco{
                                Name = name,
                                ForDevicesList = poco.ForDevicesList,
                                Share = share,
                                User = userPoco,
                                Query = poco.Query
                            };
                            dao.Save(saveReportingPoco);
                            // The session now points at the newly saved view, so later edits and
                            // the next overwrite save target it instead of the original.
                            AddQueryToUserSession(saveReportingPoco, "");
                            result = new {success = true, viewid = saveReportingPoco.Id};
                        }
                        else
                        {
                            result = new {success = false, error = Localization.Instance["CustomDevicesList_NameAlreadyExists"]};
                        }
                        Transaction.Commit();
                    }
                    else
                    {
                        result = new {success = false, error = Localization.Instance["CustomDevicesList_UnknownUser"]};
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is appended to the localized error after " : ".
                    result = new {success = false, error = Localization.Instance["CustomDevicesList_ErrorDuringSave"] + " : " + ex.Message};
                }
            }
            else
            {
                result = new {success = false, error = Localization.Instance["CustomDevicesList_NoQueryToSave"]};
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Reorders the current query's columns. newOrder[i] is the old index of the column that
        /// should sit at position i.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult ReorderColumnsDevicesList(string[] newOrder)
        {
            JsonResult result;

            var poco = GetCurrentQuery(User.Identity.Name);
            if (poco.Query is ReportingQuery query && query.Properties != null)
            {
                // A snapshot of the old order serves both as the source for the moves and as the
                // rollback copy.
                var oldOrder = new List<QueryProperty>(query.Properties);
                try
                {
                    // For example, old columns [A, B, C] with newOrder ["2", "0", "1"] become [C,
                    // A, B]. A non-numeric entry or an out-of-range index throws and triggers the
                    // rollback.
                    for (int i = 0; i < newOrder.Length; i++)
                    {
                        int ord = int.Parse(newOrder[i]);
                        query.Properties[i] = oldOrder[ord];
                    }

                    AddQueryToUserSession(poco, "");
                    result = Json(true, JsonRequestBehavior.AllowGet);
                }
                catch (Exception)
                {
                    // Restores the snapshot so a half-applied reorder is never left in the query.
                    // Note that this path does not write to the session.
                    query.Properties = oldOrder;
                    result = Json(false, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                result = Json(false, JsonRequestBehavior.AllowGet);
            }
            
            return result;
        }

        /// <summary>
        /// Adds a relative-time filter on property to the current query. time is cast directly to
        /// QueryTimeSpanFilter.TimeSpan. A null property, a query that is not a ReportingQuery, or
        /// any exception returns false.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult AddTimeSpanFilterToDevicesList(string property, int time, bool inverse = false, bool needJoin = true)
        {
            JsonResult result = null;

            try
            {
                if(property != null)
                {
                    ReportingPoco poco = GetCurrentQuery(User.Identity.Name);
                    ReportingQuery query = poco.Query as ReportingQuery;

                    QueryFilter newFilter = new QueryTimeSpanFilter { Time = (QueryTimeSpanFilter.TimeSpan)time,  Property = property, Inverse = inverse, NeedJoin = needJoin };
                    // The new filter becomes the left branch of an AND with the existing tree on
                    // the right. For example, existing F becomes And(new, F), and the first filter
                    // gives And(new, null). DeleteFilter undoes this by pruning matching leaves.
                    query.Filter = new QueryFilterAnd { Left = newFilter, Right = query.Filter };
                    query.Modified = true;
                    AddQueryToUserSession(poco, "");
                    result = Json(true, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    result = Json(false, JsonRequestBehavior.AllowGet);
                }
            }
            catch(Exception)
            {
                result = Json(false, JsonRequestBehavior.AllowGet);
            }
            return result;
        }

        /// <summary>
        /// Adds an equality filter on property, with inverse negating it. The results are the same
        /// as for the time-span filter.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult AddValueFilterToDevicesList(string property, string value = null, bool inverse = false, bool needJoin = true)
        {
            JsonResult result = null;

            try
            {
                if(property != null)
                {
                    ReportingPoco poco = GetCurrentQuery(User.Identity.Name);
                    ReportingQuery query = poco.Query as ReportingQuery;

                    QueryFilter newFilter;
                    // For DeviceSecurity properties, a value that parses as
                    // WSC_SECURITY_PROVIDER_HEALTH is stored as the enum value rather than text.
                    // Other values stay strings.
                    if (property.StartsWith("DeviceSecurity") && Enum.TryParse(value, out WSC_SECURITY_PROVIDER_HEALTH wsc_security_provider_health))
                    {
                        newFilter = new QueryValueFilter { Value = wsc_security_provider_health };
                    }
                    else
                    {
                        newFilter = new QueryValueFilter { Value = value };
                    }
                    newFilter.Property = property;
                    newFilter.Inverse = inverse;
                    newFilter.NeedJoin = needJoin;
                    query.Filter = new QueryFilterAnd { Left = newFilter, Right = query.Filter };
                    query.Modified = true;
                    AddQueryToUserSession(poco, "");
                    result = Json(true, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    result = Json(false, JsonRequestBehavior.AllowGet);
                }
            }
            catch(Exception)
            {
                result = Json(false, JsonRequestBehavior.AllowGet);
            }
            return result;
        }            

        /// <summary>
        /// Adds a range filter whose bounds are dates when they parse in the browser culture, and
        /// raw text otherwise. CheckFilter repeats exactly this normalization, so
        /// DeleteFilterFromDevicesList can recognise the stored bounds.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult AddIntervalFilterToDevicesList(string property, string minValue = null, string maxValue = null, bool inverse = false, bool needJoin = true)
        {
            JsonResult result = null;

            try
            {
                if(property != null)
                {
                    ReportingPoco poco = GetCurrentQuery(User.Identity.Name);
                    ReportingQuery query = poco.Query as ReportingQuery;

                    // A bound that does not parse as a date in BrowserCulture becomes MinValue or
                    // MaxValue, which the branches below read as "not a date".
                    if(!DateTime.TryParse(minValue, BrowserCulture, DateTimeStyles.None, out var min))
                    {
                        min = DateTime.MinValue;
                    }

                    if(!DateTime.TryParse(maxValue, BrowserCulture, DateTimeStyles.None, out var max))
                    {
                        max = DateTime.MaxValue;
                    }

                    QueryFilter newFilter;
                    // When neither bound parses as a date, the raw strings are kept (blank becomes
                    // null), for example for numeric ranges. If only one parses, it is stored in
                    // round-trip "o" format and the other side becomes null. If both parse, both
                    // are stored as "o".
                    if (min == DateTime.MinValue && max == DateTime.MaxValue)
                    {
                        var minStr = !string.IsNullOrWhiteSpace(minValue) ? minValue : null;
                        var maxStr = !string.IsNullOrWhiteSpace(maxValue) ? maxValue : null;

                        newFilter = new QueryIntervalFilter { MinValue = minStr, MaxValue = maxStr };
                    }
                    else if (min == DateTime.MinValue && max != DateTime.MaxValue)
                    {
                        newFilter = new QueryIntervalFilter { MinValue = null, MaxValue = max.ToString("o") };
                    }
                    else if(min != DateTime.MinValue && max == DateTime.MaxValue)
                    {
                        newFilter = new QueryIntervalFilter { MinValue = min.ToString("o"), MaxValue = null };
                    }
                    else
                    {
                        newFilter = new QueryIntervalFilter { MinValue = min.ToString("o"), MaxValue = max.ToString("o") };
                    }
                    newFilter.Property = property;
                    newFilter.Inverse = inverse;
                    newFilter.NeedJoin = needJoin;
                    query.Filter = new QueryFilterAnd { Left = newFilter, Right = query.Filter };
                    query.Modified = true;
                    AddQueryToUserSession(poco, "");
                    result = Json(true, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    result = Json(false, JsonRequestBehavior.AllowGet);
                }
            }
            catch(Exception)
            {
                result = Json(false, JsonRequestBehavior.AllowGet);
            }
            return result;
        }

        /// <summary>
        /// Decides whether one filter leaf matches the given property, inverse flag and value. It
        /// first requires the same property and inverse flag. Then, by filter type, it compares the
        /// time, the value, or the interval bounds after normalizing them the same way
        /// AddIntervalFilterToDevicesList stored them.
        /// </summary>
        private bool CheckFilter(QueryFilter filter, string property, bool inverse, object value = null, string minValue = null, string maxValue = null, int time = -1)
        {
            bool result = false;

            if(filter.Property == property && filter.Inverse == inverse)
            {
                // The time comparison applies only when the caller passed a time of 0 or more.
                // With the default -1, a time-span filter never matches.
                if (filter is QueryTimeSpanFilter && time >= 0)
                {
                    result = (int)(filter as QueryTimeSpanFilter).Time == time;
                }
                else if(filter is QueryValueFilter queryValueFilter)
                {
                    // With no value supplied, only a value filter holding null matches.
                    if(value == null)
                    {
                        result = queryValueFilter.Value is null;
                    }
                    else if(queryValueFilter.Value is Enum)
                    {
                        if (queryValueFilter.Value is WSC_SECURITY_PROVIDER_HEALTH)
                        {
                            result = Enum.TryParse(value.ToString(), out WSC_SECURITY_PROVIDER_HEALTH wsc_security_provider_health);
                        }
                    }
                    else
                    {
                        // Plain values are compared with Equals on the stored value. A value
                        // stored as text therefore matches only the same text.
                        result = queryValueFilter.Value.Equals(value);
                    }
                }
                else if(filter is QueryIntervalFilter)
                {
                    QueryIntervalFilter intervalFilter = filter as QueryIntervalFilter;

                    if(!DateTime.TryParse(minValue, BrowserCulture, DateTimeStyles.None, out var min))
                    {
                        min = DateTime.MinValue;
                    }

                    if(!DateTime.TryParse(maxValue, BrowserCulture, DateTimeStyles.None, out var max))
                    {
                        max = DateTime.MaxValue;
                    }

                    // Each branch rebuilds what AddIntervalFilterToDevicesList would have stored
                    // from the same inputs and compares it. For example, a blank minimum with a
                    // date maximum must match a null MinValue and a MaxValue equal to that date in
                    // "o" format.
                    if (String.IsNullOrEmpty(minValue) && String.IsNullOrEmpty(maxValue))
                    {
                        result = intervalFilter.MinValue == null && intervalFilter.MaxValue == null;
                    }
                    else if (String.IsNullOrEmpty(minValue))
                    {
                        result = intervalFilter.MinValue == null;
                        if (max == DateTime.MaxValue)
                        {
                            result &= intervalFilter.MaxValue.Equals(maxValue);
                        }
                        else
                        {
                            result &= intervalFilter.MaxValue.Equals(max.ToString("o"));
                        }
                    }
                    else if (String.IsNullOrEmpty(maxValue))
                    {
                        result = intervalFilter.MaxValue == null;
                        if (min == DateTime.MinValue)
                        {
                            result &= intervalFilter.MinValue.Equals(minValue);
                        }
                        else
                        {
                            result &= intervalFilter.MinValue.Equals(min.ToString("o"));
                        }
                    }
                    else if (min == DateTime.MinValue && max == DateTime.MaxValue)
                    {
                        result = intervalFilter.MinValue.Equals(minValue) && intervalFilter.MaxValue.Equals(maxValue);
                    }
                    else
                    {
                        result = intervalFilter.MinValue.CompareTo(min.ToString("o")) == 0 && intervalFilter.MaxValue.CompareTo(max.ToString("o")) == 0;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the filter tree without the leaves that CheckFilter matches. A matching leaf
        /// becomes null. A node that loses one child collapses to the other child, and one that
        /// loses both becomes null. For example, And(A, And(B, C)) with B removed becomes And(A,
        /// C).
        /// </summary>
        private IQueryFilter DeleteFilter(IQueryFilter node, string property, bool inverse, string value, string minValue, string maxValue, int time)
        {
            IQueryFilter result = null;

            if(node is QueryFilter)
            {
                if (!CheckFilter(node as QueryFilter, property, inverse, value, minValue, maxValue, time))
                {
                    result = node;
                }
            }
            else if(node is QueryFilterNode)
            {
                IQueryFilter leftChild = DeleteFilter((node as QueryFilterNode).Left, property, inverse, value, minValue, maxValue, time);
                IQueryFilter rightChild = DeleteFilter((node as QueryFilterNode).Right, property, inverse, value, minValue, maxValue, time);

                // When both children survive, they are reassigned in place, because a subtree may
                // itself have collapsed to a single leaf.
                if(leftChild != null && rightChild != null)
                {
                    (node as QueryFilterNode).Left = leftChild;
                    (node as QueryFilterNode).Right = rightChild;
                    result = node;
                }
                else if(leftChild == null)
                {
                    result = rightChild;
                }
                else
                {
                    result = leftChild;
                }
            }
            return result;
        }

        /// <summary>
        /// Removes every filter leaf matching the given criteria from the current query, then
        /// stores the query. It returns true even when nothing matched, and false only for a null
        /// property or an exception.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult DeleteFilterFromDevicesList(string property, bool inverse, string value = null, string minValue = null, string maxValue = null, int time = -1)
        {
            JsonResult result = null;

            try
            {
                if(property != null)
                {
                    ReportingPoco poco = GetCurrentQuery(User.Identity.Name);
                    ReportingQuery query = poco.Query as ReportingQuery;
                    if(query != null)
                    {
                        if(property.StartsWith("DeviceSecurity") && Enum.TryParse(value, out WSC_SECURITY_PROVIDER_HEALTH wsc_security_provider_health))
                        {
                            // A DeviceSecurity value given as an enum name is turned into its
                            // numeric text before matching.
                            value = ((int)wsc_security_provider_health).ToString();
                        }
                        
                        // Every matching leaf anywhere in the tree is removed, not only the first
                        // one.
                        query.Filter = DeleteFilter(query.Filter, property, inverse, value, minValue, maxValue, time);
                    }
                    AddQueryToUserSession(poco, "");

                    result = Json(true, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    result = Json(false, JsonRequestBehavior.AllowGet);
                }
            }
            catch(Exception)
            {
                result = Json(false, JsonRequestBehavior.AllowGet);
            }
            return result;
        }

        /// <summary>
        /// Builds the current device-list query under the same scope and Android restrictions as
        /// the grid and returns both its SQL and its full result. No group filter and no paging are
        /// applied.
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetDevicesListSql(int queryId = 0)
        {
            JsonResult result = null;

            ReportingPoco poco = GetDevicesListPoco(queryId);
            ReportingQuery query = poco.Query as ReportingQuery;
            QueryBuilderAgent queryBuilder = new QueryBuilderAgent(Transaction.Session, query, LoggedUser.Id);
            LimitQueryToUserScope(queryBuilder, LoggedUser, false);
            ApplyAndroidRestrictions(queryBuilder);
            try
            {
                result = Json(new {sql = queryBuilder.SqlQuery, data = queryBuilder.GetData<object>()}, JsonRequestBehavior.AllowGet);
            }
            catch(Exception ex)
            {
                result = Json(ex, JsonRequestBehavior.AllowGet);
            }

            return result;
        }
        
        /// <summary>
        /// Returns one page of the device grid for the session query. Filtering is delegated to the
        /// GetData override, and the rows are shaped by GridAdapter and marked with their selection
        /// state. The result is null when the session query is not a ReportingQuery.
        /// </summary>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetDevicesList(int rows, int page, string sidx, string sord, string[] filters, string[] propvalues, int queryId = 0, int groupId = -1)
        {
            JsonResult result = null;

            ReportingPoco poco = GetCurrentQuery(User.Identity.Name);
            var query = poco.Query as ReportingQuery;

            // The requested page size is saved as the user's UI setting before any query runs.
            ManagerUtils.UpdateUserUISettings(LoggedUser, UserPagingConfiguration.Agents, rows);
            
            if(query != null)
            {
                QueryBuilderAgent queryBuilder = GetData(query, sidx, sord, filters, propvalues, groupId) as QueryBuilderAgent;
                if(queryBuilder != null)
                {
                    // Begin is the zero-based offset of the page. For example, rows = 50 and page
                    // = 3 give Begin = 100 and Size = 50.
                    QuerySample sample = new QuerySample
                                             {
                                                 Begin = rows*(page - 1),
                                                 Size = rows
                                             };
                    queryBuilder.SetSample(sample);

                    IList<object> data = queryBuilder.GetData<object>();
                    IList<object> adaptData = new GridAdapter().Format(query.Properties, data, false);

                    IList<Guid> selectedAgent = GetCurrentAgentInfos();
                    // In -2 mode only selected agents survive, although the row counts below still
                    // come from the whole query result.
                    adaptData = UpdateSelectedAgents(selectedAgent, adaptData, groupId == -2);
                    // The client receives, as "True" or "False" text in userdata, whether a VNC
                    // server certificate is present.
                    var isVncCertificatePresent = Miletia.VncSecureEngine.VncSecureEngine.Instance.ServerCertificate != null;

                    int totalItems = queryBuilder.TotalResults;
                    ((GlobalDataSession)DataSession).ViewAgentsCount = totalItems;
                    // For example, 101 records with rows = 50 give 3 pages. An empty result
                    // reports 1 page, never 0.
                    int totalPages = (int)Math.Ceiling((float)totalItems/rows);
                    var ret = new JsonGridWithUserData()
                              {
                                  rows = adaptData,
                                  total = totalPages == 0 ? 1 : totalPages,
                                  page = page.ToString(),
                                  records = totalItems.ToString(),
                                  userdata = isVncCertificatePresent.ToString()
                              };
                    result = new JsonResult {Data = ret, JsonRequestBehavior = JsonRequestBehavior.AllowGet};
                }
            }
            return result;
        }

        /// <summary>
        /// Exports the current device-list query in the requested format through the inherited
        /// QuickExport. The id and template parameters are not read here.
        /// </summary>
        [HttpGet]
        [NotPluginMenuMethod,Authorize(Roles = "reporting_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult DevicesQuickExport(string format, string sidx, string sord, string[] filters, string[] propvalues, int id, int groupid = -1, string template = null)
        {
            // Must be set before QuickExport runs, since GetReportingQuery reads this field.
            _quickExportReportingPoco = GetCurrentQuery(User.Identity.Name);
            return QuickExport(format, sidx, sord, filters, propvalues, groupid);
        }

        protected override ReportingQuery GetReportingQuery(out string name)
        {
            // An unsaved query has no name, so the export falls back to "Devices List".
            name = _quickExportReportingPoco.Name ?? "Devices List";
            return _quickExportReportingPoco.Query as ReportingQuery;
        }

        /// <summary>
        /// Lists the views this user can load, split into shared and private. The built-in example
        /// identifiers are added only when the DEVICESLIST.SHOWEXEMPLES setting is exactly "True".
        /// An unknown user gets a null result.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetTemplates()
        {
            JsonResult result = null;
            
            var dao = daoFactory.CreateDaoReporting(Transaction);
            var userDao = daoFactory.CreateDaoUser(Transaction);
            UserPoco userPoco = userDao.GetByName(User.Identity.Name);
            if (userPoco != null)
            {
                var templates = dao.GetForDevicesList(userPoco);
                // owner is true for shared views with no owner or owned by the caller. ownerLogin
                // and ownerUserId stay null for views without an owner.
                var sharedTemplates =
                    templates.Where(x => x.Share).Select(x => new 
                                                              {
                                                                  templateName = x.Name,
                                                                  templateId = x.Id,
                                                                  owner = x.User == null || x.User == userPoco,
                                                                  ownerLogin = x.User?.Login,
                                                                  ownerUserId = x.User?.Id
                                                              });
                var privateTemplates = 
                    templates.Where(x => !x.Share).Select(x => new 
                                                               {
                                                                   templateName = x.Name,
                                                                   templateId = x.Id
                                                               });

                // An exact string comparison: "true" or "TRUE" hides the examples.
                if (DaoManagerConfiguration.GetConfig("DEVICESLIST.SHOWEXEMPLES") == "True")
                {
                    result = Json(new
                                  {
                                      sharedTemplates,
                                      privateTemplates,
                                      viewid = LoggedUser.DefaultDevicesListView?.Id,
                                      exemples = new[]
                                                 {
                                                     "QueryTemplate_DevicesListCheckInInfo",
                                                     "QueryTemplate_DevicesListHardwareInfo",
                                                     "QueryTemplate_DevicesListTaskStatusInfo",
                                                     "QueryTemplate_DevicesListSoftwareInfo",
                                                     "QueryTemplate_DevicesListEnrolledSince24Hours",
                                                     "QueryTemplate_DevicesListOfflineSinceMore24Hours",
                                                     "QueryTemplate_DevicesListLastInventorySinceMore24Hours",
                                                     "QueryTemplate_DevicesListPatchManagement"
                                                 }
                                  }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    result = Json(new
                                  {
                                      sharedTemplates,
                                      privateTemplates
                                  }, JsonRequestBehavior.AllowGet);
                }
            }

            return result;
        }

        /// <summary>
        /// Serves a fixed-column agent grid. Each row is returned as a dictionary keyed by the
        /// agent property names listed below. It supports grid filters and propvalues filters, and
        /// an optional multi-segment paging scheme described by pagingCount. On any failure it
        /// returns null.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult GetData(string layout, string filter, int page, int rows, string sidx, string sord, bool _search, string[] filters, int groupid = -1, object propvalues = null, int paging = -1, string pagingCount = null)
        {
            JsonResult result = null;
            Transaction.DefaultReadOnly = true;
            var gridAdapter = new GridAdapter();
            var queryBuilder = new QueryBuilderAgent(Transaction.Session, LoggedUser.Id);

            var gridFilters = gridAdapter.ExtractGridFilters(filters);
            if(gridFilters != null)
            {
                queryBuilder.AddFilter(gridAdapter.ExtractQueryFilter(gridFilters));
            }
            QueryOrder order = null;

            if(propvalues != null)
            {
                // propvalues arrives as object, so only a string array is used. The first element
                // must hold the JSON array of JsonGroupValue entries, and further elements are not
                // read.
                var propertiesValue = propvalues as string[];
                if(propertiesValue is {Length: > 0})
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                    var groupAndValues = serializer.Deserialize<List<JsonGroupValue>>(propertiesValue[0]);
                    foreach (var groupValue in groupAndValues)
                    {
                        var valueFilter = new QueryValueFilter();
                        valueFilter.Property = groupValue.name;
                        valueFilter.Value = (groupValue.value == "Null value") ? null : groupValue.value;
                        queryBuilder.AddFilter(valueFilter);
                    }
                }
            }

            if (sidx != string.Empty)
            {
                var dir = sord.Equals("asc") ? QueryOrder.Type.Asc : QueryOrder.Type.Desc;
                order = new QueryOrder { Property = sidx, OrderType = dir };
            }

            int propertiesCount = 0;
            int firstPropertyCount = 0;
            // pagingCount lists segment sizes separated by ';', and paging is the 1-based segment.
            // For example, "10;20;5" with paging = 3 gives an offset of 10 + 20 = 30 and a segment
            // size of 5. That size replaces TotalResults in the totals.
            if(!string.IsNullOrEmpty(pagingCount) && paging != -1)
            {
                string[] pagingCounts = pagingCount.Split(';');

                for(int i = 1; i < paging; i++)
                {
                    firstPropertyCount += int.Parse(pagingCounts[i-1]);
                }                
                propertiesCount = int.Parse(pagingCounts[paging-1]);
            }
                        
            QuerySample sample;
            if(paging != -1)
            {
                // The page offset is shifted by the sizes of the segments before the selected one,
                // so page 1 of segment 3 in the example starts at 30.
                sample = new QuerySample()
                             {
                                 Begin = (rows * (page - 1)) + firstPropertyCount,
                                 Size = rows
                             };
            }
            else
            {
                sample = new QuerySample()
                             {
                                 Begin = rows * (page - 1),
                                 Size = rows
                             };
            }

            LimitQueryToUserScope(queryBuilder, LoggedUser, groupid == -3);
            ApplyAndroidRestrictions(queryBuilder);
            try
            {
                // Result columns are assumed to arrive in this order. Each value of an object[]
                // row is stored under the name at the same position.
                var queryBuilderPropertyNames = new[] { "Agent.AgentIdentifier", "Agent.OperatingSystemType", "PulseInfo.IsOnline", "Agent.MachineName", "Agent.MacAddress",
                                                            "Agent.Inventory.Computer.Model", "Agent.Inventory.OperatingSystem.OsName", "Agent.DeviceAgentVersion",
                                                            "Agent.IpAddress", "Agent.NetworkAddress", "Agent.WriteFilter", "Agent.IsInPersistance", "PulseInfo.LastPulse" };
                queryBuilder.SetOrders(order);
                IList<object> anyData = queryBuilder.GetData<object>() as IList<object>;

                IList<object> treatedData = new List<object>();
                // Rows that are not object[] are skipped, and so are later dropped from the grid.
                foreach(var anyElement in anyData)
                {
                    if(anyElement is object[])
                    {
                        object[] dataArray = anyElement as object[];
                        IDictionary<string, object> dataDico = new Dictionary<string, object>();
                        for(int i = 0; i < queryBuilderPropertyNames.Length; i++)
                        {
                            dataDico.Add(queryBuilderPropertyNames[i], dataArray[i]);
                        }
                        treatedData.Add(dataDico);
                    }
                }

                IList<Guid> selectedAgent = GetCurrentAgentInfos();
                IList<object> adaptData = UpdateSelectedAgents(selectedAgent, treatedData, groupid == -2);

                int totalItems = paging != -1 ? propertiesCount : queryBuilder.TotalResults;
                int totalPages = (int)Math.Ceiling((float)totalItems/rows);

                JsonGrid ret = new JsonGrid();
                ret.rows = adaptData;
                ret.total = totalPages == 0 ? 1 : totalPages;
                ret.page = page.ToString();
                ret.records = totalItems.ToString();

                result = new JsonResult {Data = ret, JsonRequestBehavior = JsonRequestBehavior.AllowGet};
            }
            catch(Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Adds ButtonVncProxy and selected flags to each grid row and, when the selected-agents
        /// mode is on, keeps only selected rows. Rows without a Guid AgentIdentifier key are always
        /// dropped.
        /// </summary>
        private IList<object> UpdateSelectedAgents(IList<Guid> selectedAgent, IList<object> data, bool isDeviceGroupSelected)
        {
            IList<object> result = new List<object>();
            foreach(var linesAdapted in data)
            {
                var line = linesAdapted as IDictionary<string, object>;
                var buttonVncProxy = false;
                if(line != null && line.ContainsKey("AgentIdentifier") && line["AgentIdentifier"] is Guid)
                {
                    // ButtonVncProxy is false only when the row carries an IsOnline value that is
                    // the boolean true. A missing or non-boolean IsOnline gives true.
                    if(!(line.TryGetValue("IsOnline", out var isOnlineObject) && isOnlineObject is bool isOnline && isOnline))
                    {
                        buttonVncProxy = true;
                    }
                    line.Add("ButtonVncProxy", buttonVncProxy);
                    line["selected"] = selectedAgent.Contains((Guid)line["AgentIdentifier"]);

                    // Outside -2 mode every row with a Guid identifier is kept. In -2 mode only
                    // rows whose identifier is in the session selection are kept.
                    if((isDeviceGroupSelected && (bool)line["selected"]) || !isDeviceGroupSelected)
                    {
                        result.Add(line);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the security health to localized text: GOOD shows as enabled, NOT_MANAGED as
        /// disabled, NOT_MONITORED with its own label, and every other state as unknown.
        /// </summary>
        private string UpdateSecurityValueToDisplay(WSC_SECURITY_PROVIDER_HEALTH wsc_security_provider_health)
        {
            var formattedString = string.Empty;
            switch(wsc_security_provider_health)
            {
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD:
                    formattedString = Localization.Instance["Common_Enabled"];
                    break;
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOT_MONITORED:
                    formattedString = Localization.Instance["Monitoring_trigger_sys.dev.security_NotMonitored"];
                    break;
                case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOT_MANAGED:
                    formattedString = Localization.Instance["Common_Disabled"];
                    break;
                default:
                    formattedString = Localization.Instance["Index_unknown"];
                    break;
            }

            return formattedString;
        }
        
        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetAvailableColumns()
        {
            return GetColumnsData(false);
        }

        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetAvailableFilters()
        {
            return GetColumnsData(true);
        }

        /// <summary>
        /// Flattens the agent property tree into the leaf entries shown in the column picker or the
        /// filter picker, each with a dotted path as its value. Entries that are disabled for the
        /// chosen mode, or that end with no group, are removed.
        /// </summary>
        private JsonResult GetColumnsData(bool forFilter)
        {
            // Declared as null first so the lambda assigned below can call itself through this
            // variable.
            Func<KeyValuePair<string, Property>, string, string, List<AdvancedSelect>> getProperty = null;
            
            // Finds the description from the owning entity when the path starts with
            // ConformityTemplate, CustomField or MonitoringRuleDetails, matching on the property's
            // localization key. Every other path returns the key followed by "_Description". A
            // null property returns an empty string.
            Func<Property, string, string> getDescription = (property, value) =>
            {
                if (property == null)
                {
                    return string.Empty;
                }
                if (value != null)
                {
                    if (value.StartsWith("ConformityTemplate"))
                    {
                        var conformity = QueryBuilderConformity.ConformityColumns.GetData(LoggedUser.Id, false).FirstOrDefault(x => x.Name == property.LocalizationKey);
                        return conformity?.Description;
                    }

                    if (value.StartsWith("CustomField"))
                    {
                        var customField = QueryBuilderCustomField.CustomFieldColumns.GetData(LoggedUser.Id, false).FirstOrDefault(x => x.CustomFieldName == property.LocalizationKey);
                        return customField?.Description;
                    }

                    if (value.StartsWith("MonitoringRuleDetails"))
                    {
                        var monitoringRule = QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns.GetData(LoggedUser.Id, false).FirstOrDefault(x => x.RuleName == property.LocalizationKey);
                        return monitoringRule?.Description;
                    }
                }
                return property.LocalizationKey + "_Description";
            };

            getProperty = (prop, category, value) =>
                          {
                              if (prop.Value.Properties == null || !prop.Value.Properties.Any())
                              {
                                  // A property with no children is a leaf. For filters it is
                                  // disabled unless DevicesListFilter is set. For columns it is
                                  // disabled when it sits inside a collection or is hidden.
                                  return new List<AdvancedSelect>
                                         {
                                             new AdvancedSelect
                                             {
                                                 Text = prop.Value.LocalizationKey,
                                                 Value = value,
                                                 Description = getDescription(prop.Value, value),
                                                 Group = category,
                                                 Disabled = forFilter ? !prop.Value.DevicesListFilter : (prop.Value.InsideCollection || prop.Value.Hidden)
                                             }
                                         };
                              }

                              // Only children flagged for the devices list are followed, and each
                              // child's value extends the path. For example, key Inventory with
                              // child Computer gives "Inventory.Computer". A child's group is the
                              // parent's GroupName, else its localization key, else its key.
                              return prop.Value.Properties.Where(subProp => subProp.Value.DevicesList)
                                         .SelectMany(child => getProperty(child, prop.Value.GroupName ?? (prop.Value.Properties.Any() ? prop.Value.LocalizationKey : category) ?? prop.Key, $"{value}.{child.Key}"))
                                         .ToList();
                          };

            var queryBuilder = new QueryBuilderAgent(Transaction.Session, LoggedUser.Id);
            
            // Top-level properties start with their own GroupName as category and their key as
            // path. A property without a GroupName can still get a group from deeper levels.
            Func<KeyValuePair<string, Property>, IEnumerable<AdvancedSelect>> getPropertyResults = prop => getProperty(prop, prop.Value.GroupName, prop.Key);
            // The Android branch is left out when ExcludeAndroidAgents is set, as in
            // GetProperties.
            var data = queryBuilder.Properties.Where(prop => prop.Value.DevicesList && (!ExcludeAndroidAgents || prop.Key != "Android"))
                                   .SelectMany(getPropertyResults)
                                   .Where(prop => !prop.Disabled && !string.IsNullOrWhiteSpace(prop.Group));
            return new JsonResult{Data = data, JsonRequestBehavior = JsonRequestBehavior.AllowGet};
        }                

        /// <summary>
        /// Uses its own DaoFactory and transaction rather than the controller's, and closes that
        /// session before returning the RequestModel that the adapter filled in.
        /// </summary>
        private RequestModel GetRequest(string layout)
        {
            var daoFactory = new DaoFactory();
            var transaction = daoFactory.CreateDaoTransaction();
            Miletia.Manager.Common.Domain.WebService.RequestPoco request = daoFactory.CreateDaoRequest(transaction).Get(layout);
            var webServiceAdapter = new Miletia.Dao.Adapter.WebService.WebServiceAdapter();
            RequestModel requestModel = null;
            webServiceAdapter.ExtractRequest(request, ref requestModel);
            transaction.CloseSession();
            return requestModel;
        }
        
        /// <summary>
        /// Loads the query the list should show (see GetDevicesListPoco) and returns it with its
        /// name, id, ownership, tag localizations for the browser culture, and the user's default
        /// view id.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetDevicesList(int queryId, string templateIdentifier = null, bool revertChanges = false)
        {
            ReportingPoco poco = GetDevicesListPoco(queryId, templateIdentifier, revertChanges);

            // A non-zero requested id is echoed back. Otherwise the loaded query's id is used,
            // which is 0 for an unsaved query.
            int id = queryId != 0 ? queryId : (poco?.Id ?? queryId);
            UserPoco userPoco = daoFactory.CreateDaoUser(Transaction).GetByName(User.Identity.Name);
            // owner is false for views without an owner. This differs from the GetTemplates flag,
            // which treats an unowned view as the caller's.
            return Json(new
                        {
                            name = poco.Name,
                            id,
                            query = poco.Query,
                            owner = poco.User != null && poco.User.Id == userPoco.Id,
                            localization = LocalizationManager.Instance.GetTagsLocalizations(Transaction, BrowserCulture),
                            viewid = LoggedUser.DefaultDevicesListView?.Id,
                        },
                        JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes a saved view if it has no owner or belongs to the caller. It first removes the
        /// view from users' favorites through RemoveFavoriteReportingView. Exceptions are reported
        /// with their message, and an unknown caller gets a null result.
        /// </summary>
        [ValidateAntiForgeryToken, HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult DeleteDevicesList(int queryId)
        {
            object result = null;

            try
            {
                var dao = daoFactory.CreateDaoReporting(Transaction);
                var userDao = daoFactory.CreateDaoUser(Transaction);
                UserPoco userPoco = userDao.GetByName(User.Identity.Name);

                if(userPoco != null)
                {
                    ReportingPoco poco = dao.Get(queryId);
                    if(poco.User == null || poco.User.Id == userPoco.Id)
                    {
                        userDao.RemoveFavoriteReportingView(poco.Id);
                        dao.Delete(poco);
                        result = new {success = true};
                    }
                    else
                    {
                        result = new {success = false, error = Localization.Instance["CustomDevicesList_NotCreationUser"]};
                    }
                }
            }
            catch(Exception ex)
            {
                result = new {success = false, error = ex.Message};
            }

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult AddColumnForm()
        {
            return PartialView();
        }

        [HttpGet]
        public ActionResult AddFilterForm()
        {
            return PartialView();
        }
        
        protected override void ExtendsReportingExportFormatter(ReportingExportFormatter reportingFormatter)
        {
            // Export formatters keyed by type apply to every column of that type. The ones keyed
            // by property path apply only to that column.
            reportingFormatter.AddFormatter(typeof(UsbRight), (o, info) => ((UsbRight)o).ToString());
            reportingFormatter.AddFormatter(typeof(WSC_SECURITY_PROVIDER_HEALTH), (o, info) => UpdateSecurityValueToDisplay((WSC_SECURITY_PROVIDER_HEALTH)o));
            // Values are written as numbers with a "%" suffix. The casts expect long for free
            // space and int for the CPU and RAM averages.
            reportingFormatter.AddFormatter("DeviceHealth.AvailableFreeSpace", (o, info) => ((long)o) + "%");
            reportingFormatter.AddFormatter("DeviceHealth.AverageCpuConsumption", (o, info) => ((int)o) + "%");
            reportingFormatter.AddFormatter("DeviceHealth.AverageRamConsumption", (o, info) => ((int)o) + "%");
            // Backslashes and dots are removed and pipes become spaces. For example, "a.b|c"
            // exports as "ab c".
            reportingFormatter.AddFormatter("DeviceHealth.SmartStatus", (o, info) => ((string)o).Replace("\\", "").Replace(".", "").Replace("|", " "));
        }

        /// <summary>
        /// Returns sorted suggestion values for a filter property. Known keys map either to a
        /// distinct-value query or to a fixed list such as true/false or enum names. Unknown keys
        /// return an empty list, and a failing query is logged and returns whatever was gathered.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult HasPredefinedValues(string property)
        {
            IList<string> values = new List<string>();
            try
            {
                switch (property)
                {
                    case "QueryAgent_PluginName":
                        var daoPluginAgent = daoFactory.CreateDaoPluginAgent(Transaction);
                        var projection =
                            Projections.Distinct(
                                Projections.Property<PluginAgentPoco>(x => x.PluginName));
                        // A distinct projection on PluginName, so each plugin name appears once.
                        values = daoPluginAgent.Get<string>(query => query.Select(projection));
                        break;
                    case "QueryMonitoringRule_Name":
                        var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction, null);
                        var projectionMonitoring =
                            Projections.Distinct(
                                Projections.Property<MonitoringRulePoco>(x => x.Name));
                        // Only names of non-removed rules that are not application-event rules are
                        // suggested.
                        values = daoMonitoringRule
                                 .Get<string>(query => query.Select(projectionMonitoring)
                                                    .Where(x => !x.Removed && x.TypeAlert != MonitorRuleTypeAlert.AppEvent));
                        break;
                    case "QueryAgent_EnrollementState":
                        // Each enrollment state contributes two suggestions, its number as text
                        // and its StoredName, so users can filter with either form.
                        foreach (EnrollementState state in Enum.GetValues(typeof(EnrollementState)).Cast<EnrollementState>().Distinct())
                        {
                            values.Add(((int)state).ToString());
                            values.Add(state.StoredName());
                        }

                        break;
                    case "QueryAgent_WriteFilter":
                        foreach (WriteFilter writeFilter in Enum.GetValues(typeof(WriteFilter)))
                        {
                            values.Add(writeFilter.ToString());
                        }
                        break;
                    case "QueryAgent_DeviceAgentVersion":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDAVersion();
                        break;
                    case "QueryAgent_GetUsbRights":
                        values.Add(Localization.Instance["Common_Enabled"]);
                        values.Add(Localization.Instance["QueryAgent_GetUsbRights_ReadOnly"]);
                        values.Add(Localization.Instance["Common_Disabled"]);
                        break;
                    case "QueryAgent_TagAuto1":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagAuto1();
                        break;
                    case "QueryAgent_TagAuto2":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagAuto2();
                        break;
                    case "QueryAgent_TagAuto3":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagAuto3();
                        break;
                    case "QueryAgent_TagAuto4":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagAuto4();
                        break;
                    case "QueryAgent_TagAuto5":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagAuto5();
                        break;
                    case "QueryAgent_Tag1":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTag1();
                        break;
                    case "QueryAgent_Tag2":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTag2();
                        break;
                    case "QueryAgent_Tag3":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTag3();
                        break;
                    case "QueryAgent_Tag4":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTag4();
                        break;
                    case "QueryAgent_Tag5":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTag5();
                        break;
                    case "QueryAgent_TagAuto1Command":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagCommand1();
                        break;
                    case "QueryAgent_TagAuto2Command":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagCommand2();
                        break;
                    case "QueryAgent_TagAuto3Command":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagCommand3();
                        break;
                    case "QueryAgent_TagAuto4Command":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagCommand4();
                        break;
                    case "QueryAgent_TagAuto5Command":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTagCommand5();
                        break;
                    case "QueryComputer_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctComputerModel();
                        break;
                    case "QueryComputer_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctManufacturer();
                        break;
                    case "QueryAgent_NetworkAddress":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetworkAddress();
                        break;
                    case "QueryNetwork_MacAddress":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetworkMacAddress();
                        break;
                    case "QueryNetwork_AdapterName":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetworkAdapterName();
                        break;
                    case "QueryNetwork_Dhcp":
                        var daoNetwork = daoFactory.CreateDaoAgent(Transaction);
                        values.Add("true");
                        values.Add("false");
                        break;
                    case "QueryNetwork_Dns":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetworkDns();
                        break;
                    case "QueryNetwork_DnsAuto":
                        var daoDns = daoFactory.CreateDaoAgent(Transaction);
                        values.Add("true");
                        values.Add("false");
                        break;
                    case "QueryNetwork_DnsSecondary":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_DnsSecondary();
                        break;
                    case "QueryNetwork_Domain":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_Domain();
                        break;
                    case "QueryNetwork_Gateway":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_GateWay();
                        break;
                    case "QueryNetwork_IpStatus":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_IpStatus();
                        break;
                    case "QueryNetwork_Netmask":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_Netmask();
                        break;
                    case "QueryNetwork_SettingId":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_SettingId();
                        break;
                    case "QueryNetwork_Speed":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctNetwork_Speed();
                        break;
                    case "QueryOperatingSystem_OsName":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctOsName();
                        break;
                    case "QueryOperatingSystem_FeatureUpdateVersion":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctFeatureUpdateVersion();
                        break;
                    case "QueryOperatingSystem_BuildNumber":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctOsBuildNumber();
                        break;
                    case "QueryOperatingSystem_ProductId":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctOsProductId();
                        break;
                    case "QueryOperatingSystem_OsAndSp":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctOsAndSp();
                        break;
                    case "QueryOperatingSystem_Architecture":
                        values.Add(Localization.Instance["InventoryOperatingSystemIs64Bits_64Bits"]);
                        values.Add(Localization.Instance["InventoryOperatingSystemIs64Bits_32Bits"]);
                        break;
                    case "QueryProcessors_UniqModel":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctProcessorModel();
                        break;
                    case "QueryProcessors_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctProcessorManufacturer();
                        break;
                    case "QueryProcessors_Frequency":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctProcessorFrequency();
                        break;
                    case "QueryProcessors_Architecture":
                        values.Add("x64");
                        values.Add("x86");
                        break;
                    case "QueryStorage_DisksStatus":
                        values.Add("OK");
                        values.Add("Degraded");
                        values.Add("PredFail");
                        values.Add("Error");
                        break;
                    case "QueryStorage_DisksManufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDiskManufacturer();
                        break;
                    case "QueryStorage_DisksModel":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDiskModel();
                        break;
                    case "QueryStorage_DisksDescription":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDiskDescription();
                        break;
                    case "QueryStorage_DisksType":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDiskType();
                        break;
                    case "QueryStorage_DisksName":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDiskName();
                        break;
                    case "QueryStorage_DisksVersion":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDiskVersion();
                        break;
                    case "QueryAgent_Domain":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDomain();
                        break;
                    case "QueryAgent_PlatformVersion":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPlatformVersion();
                        break;
                    case "QueryBios_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctBiosModel();
                        break;
                    case "QueryBios_Version":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctBiosVersion();
                        break;
                    case "QueryBios_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctBiosManufacturer();
                        break;
                    case "QueryBios_AssetTag":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctBiosAssetTag();
                        break;
                    case "QueryBios_Type":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctBiosType();
                        break;
                    case "QueryMotherboard_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMotherboardModel();
                        break;
                    case "QueryMotherboard_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMotherboardManufacturer();
                        break;
                    case "QueryDisplay_Resolution":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDisplayResolution();
                        break;
                    case "QueryPos_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPosModel();
                        break;
                    case "QueryPos_DeviceCategory":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPosDeviceCategory();
                        break;
                    case "QueryPos_ConnectionState":
                        foreach (ConnectionState state in Enum.GetValues(typeof(ConnectionState)))
                        {
                            values.Add(state.ToString());
                        }
                        break;
                    case "QueryPos_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPosManufacturer();
                        break;
                    case "QueryMemories_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMemoryManufacturer();
                        break;
                    case "QueryMemories_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMemoryModel();
                        break;
                    case "QueryMemories_Size":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMemorySize();
                        break;
                    case "QueryMemories_Speed":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMemorySpeed();
                        break;
                    case "QueryMemories_Type":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMemoryType();
                        break;
                    case "QueryConformityVideos_Chipset":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctVideoCardChipset();
                        break;
                    case "QueryConformityVideos_MemoryQuantity":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctVideoCardMemory();
                        break;
                    case "QueryConformityVideos_Resolution":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctVideoCardResolution();
                        break;
                    case "QueryVideoCard_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctVideoCardModel();
                        break;
                    case "Inventory_GetInfo_GridCol_VideoCard_Chipset":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctVideoCardChipset();
                        break;
                    case "QueryConformityPartitions_FileSystem":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPartitionFileSystem();
                        break;
                    case "QueryConformityPartitions_Letter":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPartitionLetter();
                        break;
                    case "QueryConformityPartitions_Size":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPartitionSize();
                        break;
                    case "QueryConformityPartitions_Type":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPartitionType();
                        break;
                    case "QueryConformityPartitions_VolumeName":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPartitionVolumeName();
                        break;
                    case "QueryConformityPartitions_ProtectionStatus":
                        // Enum.GetNames returns an array, which is assigned to the IList. The
                        // final OrderBy copies it into a new list anyway.
                        values = Enum.GetNames(typeof(ProtectionStatus));
                        break;
                    case "QueryMonitorDevice_Libelle":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMonitorLibelle();
                        break;
                    case "QueryMonitorDevice_Description":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMonitorDescription();
                        break;
                    case "QueryMonitorDevice_Caption":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMonitorCaption();
                        break;
                    case "QueryMonitorDevice_MonitorType":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMonitorMonitorType();
                        break;
                    case "QueryMonitorDevice_BuildDate":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMonitorBuildDate();
                        break;
                    case "Querypointer_Description":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPointerDescription();
                        break;
                    case "Querypointer_Type":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPointerType();
                        break;
                    case "Querypointer_Caption":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPointerCaption();
                        break;
                    case "Querypointer_Interface":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPointerInterface();
                        break;
                    case "Querypointer_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPointerManufacturer();
                        break;
                    case "Querypointer_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPointerModel();
                        break;
                    case "Querykeyboard_Description":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctKeyboardDescription();
                        break;
                    case "Querykeyboard_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctKeyboardModel();
                        break;
                    case "Querykeyboard_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctKeyboardManufacturer();
                        break;
                    case "Querykeyboard_Caption":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctKeyboardCaption();
                        break;
                    case "Querykeyboard_Type":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctKeyboardType();
                        break;
                    case "QueryConformityPrinters_Driver":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPrinterDriver();
                        break;
                    case "QueryConformityPrinters_Port":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPrinterPort();
                        break;
                    case "QueryConformityPrinters_Ready":
                        values.Add("True");
                        values.Add("False");
                        break;
                    case "QueryPrinter_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPrinterManufacturer();
                        break;
                    case "QueryPrinter_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPrinterModel();
                        break;
                    case "QuerySound_Manufacturer":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctSoundManufacturer();
                        break;
                    case "QuerySound_Model":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctSoundModel();
                        break;
                    case "QueryApplicationsInstalled_InstallDate":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctApplicationInstalledDate();
                        break;
                    case "QueryApplicationsInstalled_Description":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctApplicationInstalledDescription();
                        break;
                    case "QueryApplicationsInstalled_InstalledSize":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctApplicationInstalledSize();
                        break;
                    case "QueryApplicationsInstalled_Name":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctApplicationInstalledName();
                        break;
                    case "QueryApplicationsInstalled_Publisher":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctApplicationInstalledPublisher();
                        break;
                    case "QueryApplicationsInstalled_Version":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctApplicationInstalledVersion();
                        break;
                    case "QueryBios_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctBiosSerialNumber();
                        break;
                    case "QueryProcessor_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctProcessorSerialNumber();
                        break;
                    case "QueryMotherboard_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMotherBoardSerialNumber();
                        break;
                    case "QueryComputer_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctComputerSerialNumber();
                        break;
                    case "QueryKeyboard_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctKeyboardSerialNumber();
                        break;
                    case "QueryPrinter_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctPrinterSerialNumber();
                        break;
                    case "QueryVideoCard_Serial":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctVideoCardSerialNumber();
                        break;
                    case "QueryConformityGroups":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctManualGroups();
                        break;
	                case "QueryConformityMonitoringRules":
		                values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctRulesName();
		                break;
                    // These flags are filtered with lowercase "true" and "false", unlike the
                    // printer Ready case, which offers "True" and "False".
                    case "QueryAgent_IsInPersistance":
                    case "QueryAgent_IsOnline":
                    case "QueryAgent_IsInIncident":
                    case "QueryMonitoringRule_Enabled":
                        values.Add("true");
                        values.Add("false");
                        break;
                    case "QueryConformityAntispyware":
                    case "QueryConformityAntivirus":
                    case "QueryConformityAutoUpdate":
                    case "QueryConformityInternetSettings":
                    case "QueryConformityFirewall":
                    case "QueryConformityUACControl":
                        // The conformity security checks share the same three fixed lowercase
                        // states.
                        values.Add("not monitored");
                        values.Add("enabled");
                        values.Add("disabled");
                        break;
                    case "QueryConformityDotNetFrameworkVersion":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDotNetVersion();
                        break;
                    case "QueryConformityDeviceAgentVersion":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDAVersion();
                        break;
                    case "QueryConformityMachineName":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctMachineName();
                        break;
                    case "QueryConformityDomain":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctDomain();
                        break;
                    case "QueryConformityCurrentTimeZone":
                        values = daoFactory.CreateDaoAgent(Transaction).GetAllDistinctTimeZone();
                        break;
                    case "Conformity_PatchManagement_InstalledUpdates_KBArticle":
                        values = daoFactory.Create<DaoPatchManagement>(Transaction).GetAllDistinctKB();
                        break;
                    case "Custom_Field_Compliance_Number":
                        values = daoFactory.Create<DaoAgentCustomField>(Transaction).GetAllDistinctNumber();
                        break;
                    case "Custom_Field_Compliance_Text":
                        values = daoFactory.Create<DaoAgentCustomField>(Transaction).GetAllDistinctText();
                        break;
                    case "Custom_Field_Compliance_Date":
                        values = daoFactory.Create<DaoAgentCustomField>(Transaction).GetAllDistinctDate();
                        break;
                    case "Custom_Field_Compliance_Bool":
                        values = daoFactory.Create<DaoAgentCustomField>(Transaction).GetAllDistinctBool();
                        break;
                    case "Custom_Field_Compliance_File":
                        values = daoFactory.Create<DaoAgentCustomField>(Transaction).GetAllDistinctFile();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the property name, and the action still returns the
                // values gathered so far.
                Logger.GetLogger(this).Error($"Error while trying to load autocomplete value for {property}", ex);
            }

            // Sorting always produces a new list, so every branch returns its values in the same
            // ordered form.
            values = values.OrderBy(x => x).ToList();
            return Json(values, JsonRequestBehavior.AllowGet);
        }
        #endregion

        /// <summary>
        /// Rejection reasons reported by UpdateGroup. The StringEnumConverter attribute serializes
        /// them as strings, and each EnumMember value supplies the identifier the client receives.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        private enum AgentMoveErrorReasons
        {
            /// <summary>
            /// Means the agent passed every check. UpdateGroup never counts it as an error.
            /// </summary>
            None = 0,
            
            [EnumMember(Value = "GroupAD_DND_Error_NoOU")]
            CannotDndAdGroup = 1,
            
            [EnumMember(Value = "GroupAD_DND_Error_NoPath")]
            CannotDndAdGroupEmptyPath = 2,
            
            [EnumMember(Value = "DeviceMove_Error_OutOfScope")]
            OutOfScope = 3,
            
            [EnumMember(Value = "AndroidDevicesManagement_NotMovableToActiveDirectory")]
            AndroidCannotBeInActiveDirectory = 4,
            
            [EnumMember(Value = "AndroidDevicesManagement_NotMovableOutsideEnterprise")]
            AndroidCannotBeMovedOutsideEnterprise = 5
        }
    }
}
