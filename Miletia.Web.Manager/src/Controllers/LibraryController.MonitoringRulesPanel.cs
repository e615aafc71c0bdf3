/*
 * Serves a library controller's monitoring-rule panel, plus the task-template category actions.
 * LoadMonitoringRule reads a rule and the automatic-policy recipes tied to its opened and closed
 * triggers, and flattens each enabled recipe's action settings into one JSON model for the editor.
 * GetClosedIncidentNotificationDetails merges the mail targets of closing recipes in a similar
 * way. StopMonitoringRules toggles a rule inside its own intercepted DAO context, republishes its
 * state to assigned agents and runs policy triggers. The other actions page assigned agents, list
 * trigger names and read or add categories, mostly through the controller's shared Transaction and
 * daoFactory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Monitoring;
using Miletia.Manager.PluginsEngine;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.Web.Manager.Models.Library;
using Miletia.Common.Utils;
using Miletia.SchedulingEngine;
using NHibernate;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController : WebController
    {
        #region TaskTemplates

        #region Monitoring Rules panel

        /// <summary>
        /// Collects every mail target of the rule's enabled closing recipes into one details
        /// object. It returns null only when no closing recipe exists at all. When closing recipes
        /// exist but all are disabled, or none has a recognised action, the caller gets an object
        /// with nothing merged into it.
        /// </summary>
        private ClosedIncidentNotificationDetails GetClosedIncidentNotificationDetails(DaoTransaction daoTransaction, DaoRecipe daoRecipe, MonitoringRulePoco monitoringRule)
        {
            IList<RecipePoco> recipes = AutomaticPoliciesEngine.GetRecipesForTriggerTypeAndRule(daoRecipe, monitoringRule, TriggerType.RuleTriggerClosed);
            if (recipes == null || !recipes.Any())
            {
                return null;
            }

            var details = new ClosedIncidentNotificationDetails();
            foreach (RecipePoco recipe in recipes)
            {
                // Disabled recipes add nothing, so a rule with only disabled closing recipes still
                // yields a non-null details object.
                if (!recipe.Enable)
                {
                    continue;
                }

                ISettings recipeAction = recipe.ActionSetting.Settings;
                // A SendNotificationAction adds only mailing-list names; it has no addresses or
                // custom fields, hence the early continue.
                var actionSettingsNotify = recipeAction as SendNotificationAction;
                if (actionSettingsNotify != null)
                {
                    string[] notifyMailingLists = BuildMailingListNames(actionSettingsNotify.MailGroupsId);
                    // Union removes duplicates and the filter drops blank entries. For example,
                    // existing ["Ops"] merged with ["Ops", "", "Dev"] gives ["Ops", "Dev"].
                    details.MailingLists = details.MailingLists.Union(notifyMailingLists)
                                                               .Where(x => !string.IsNullOrWhiteSpace(x))
                                                               .ToList();
                    continue;
                }

                var actionSettings = recipeAction as SendMailAction;
                // Any action other than the two mail types is ignored here.
                if (actionSettings == null)
                {
                    continue;
                }

                string[] mailingLists = BuildMailingListNames(actionSettings.MailingLists);
                // Custom fields are resolved against the rule's granted groups rather than the
                // recipe's own settings.
                string[] customFields = BuildEmailCustomFields(daoTransaction, actionSettings.CustomFields, monitoringRule.GroupsGranted);
                details.MailingLists = details.MailingLists.Union(mailingLists)
                                                           .Where(x => !string.IsNullOrWhiteSpace(x))
                                                           .ToList();
                details.EmailAddresses = details.EmailAddresses.Union(actionSettings.EmailAddresses)
                                                               .Where(x => !string.IsNullOrWhiteSpace(x))
                                                               .ToList();
                details.CustomFields = details.CustomFields.Union(customFields)
                                                           .Where(x => !string.IsNullOrWhiteSpace(x))
                                                           .ToList();
            }
            return details;
        }

        /// <summary>
        /// Builds the editor model for one rule. It makes two passes: first over recipes for the
        /// opened trigger, then over recipes for the closed trigger. Within a pass, each enabled
        /// recipe replaces the values set by the one before it rather than merging with them, so
        /// the last enabled recipe of a recognised type wins.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "monitoring_right_manage,monitoring_right_view"),
         OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult LoadMonitoringRule(int ruleId)
        {
            DaoMonitoringRule daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            DaoMonitoringRuleAssigned daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction);
            DaoFileBase daoFileBase = daoFactory.CreateDaoFileBase(Transaction);
            var monitoringRule = daoMonitoringRule.Get(ruleId);
            DaoRecipe daoRecipe = daoFactory.CreateDaoRecipe(Transaction);
            // A null name fetches every opening recipe of the rule, not one chosen by name.
            IList<RecipePoco> recipes = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, monitoringRule, TriggerType.RuleTriggerOpened, null);
            bool actionPoliciesOpeningEnable = false;
            bool actionPoliciesClosingEnable = false;
            // These empty defaults stand when no recipe matches, so string.Join and the JSON model
            // receive empty values instead of null.
            int[] notificationMailGroupIds = { };
            int[] mailGroupIdsOnClosing = { };
            string[] notificationMails = { };
            string[] notificationMailsOnClosing = { };
            int[] notificationsCustomFields = { };
            int[] notificationsCustomFieldsOnClosing = { };
            bool retrieveFileOrDirectory = false;
            string retrieveFile = null;
            bool compressFiles = false;
            bool getLastModifiedFile = false;
            if (recipes != null && recipes.Any())
            {
                foreach (RecipePoco recipe in recipes)
                {
                    if (recipe.Enable)
                    {
                        // The flag is set for any enabled recipe, even one whose action type below
                        // is not recognised or is skipped.
                        actionPoliciesOpeningEnable = true;

                        ISettings recipeAction = recipe.ActionSetting.Settings;
                        var actionSettingsNotify = recipeAction as SendNotificationAction;
                        if (actionSettingsNotify == null)
                        {
                            // Action types are tried in a fixed order: SendNotificationAction,
                            // then SendAdvancedNotificationAction, then
                            // SendMailWithAttachmentAction, then SendMailAction.
                            var actionSettings = recipeAction as SendAdvancedNotificationAction;
                            if (actionSettings != null)
                            {
                                // When the advanced action has no group ids, the ids from an
                                // earlier recipe are kept rather than cleared.
                                if (actionSettings.MailGroupIds != null && (actionSettings.MailGroupIds.Any()))
                                {
                                    // Group ids are stored as strings here. Unparsable ones are
                                    // dropped, so ["3", "x", "7"] becomes [3, 7].
                                    notificationMailGroupIds =
                                        actionSettings.MailGroupIds.Select(
                                            x =>
                                            {
                                                int id;
                                                bool success = Int32.TryParse(x, out id);
                                                if (success)
                                                {
                                                    return id;
                                                }
                                                return (int?)null;
                                            })
                                                      .Where(x => x != null)
                                                      .Select(x => x.Value)
                                                      .ToArray();
                                }

                                notificationMails = actionSettings.Mails ?? new string[] { };
                                // The advanced action always turns on file retrieval, and only its
                                // first file is shown in the editor.
                                retrieveFileOrDirectory = true;
                                retrieveFile = actionSettings.Files.FirstOrDefault();
                                compressFiles = actionSettings.CompressFiles;
                                getLastModifiedFile = actionSettings.GetLastModifiedFile;
                            }
                            else
                            {
                                var attachmentSettings = recipeAction as SendMailWithAttachmentAction;
                                if (attachmentSettings != null)
                                {
                                    // The attachment action already stores ids as ints, so no
                                    // parsing is needed, unlike the advanced action.
                                    notificationMailGroupIds = attachmentSettings.MailingLists;
                                    notificationMails = attachmentSettings.EmailAddresses ?? new string[] { };
                                    notificationsCustomFields = attachmentSettings.CustomFields;
                                    retrieveFileOrDirectory = true;
                                    retrieveFile = attachmentSettings.Attachment;
                                    compressFiles = attachmentSettings.CompressAttachment;
                                    getLastModifiedFile = attachmentSettings.GetLastModified;
                                }
                                else
                                {
                                    var mailSettings = recipeAction as SendMailAction;
                                    if (mailSettings != null)
                                    {
                                        notificationMailGroupIds = mailSettings.MailingLists;
                                        notificationMails = mailSettings.EmailAddresses ?? new string[] { };
                                        notificationsCustomFields = mailSettings.CustomFields;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A notification recipe without groups is skipped, but the opening
                            // flag set above stays true.
                            if (actionSettingsNotify.MailGroupsId == null || !actionSettingsNotify.MailGroupsId . Any())
                            {
                                continue;
                            }
                            notificationMailGroupIds =
                                actionSettingsNotify.MailGroupsId.Select(
                                    x =>
                                    {
                                        int id;
                                        bool success = Int32.TryParse(x, out id);
                                        if (success)
                                        {
                                            return id;
                                        }
                                        return (int?)null;
                                    })
                                              .Where(x => x != null)
                                              .Select(x => x.Value)
                                              .ToArray();
                        }
                    }
                }
            }
            // The closing pass reuses the same variable and recognises only SendMailAction and
            // SendNotificationAction; it has no attachment or file settings.
            recipes = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, monitoringRule, TriggerType.RuleTriggerClosed, null);
            if (recipes != null && recipes.Any())
            {
                foreach (RecipePoco recipe in recipes)
                {
                    if (recipe.Enable)
                    {
                        actionPoliciesClosingEnable = true;
                        ISettings recipeAction = recipe.ActionSetting.Settings;
                        var actionSettingsNotify = recipeAction as SendNotificationAction;
                        if (actionSettingsNotify == null)
                        {
                            var actionSettings = recipeAction as SendMailAction;
                            if (actionSettings != null)
                            {
                                mailGroupIdsOnClosing = actionSettings.MailingLists;
                                // As on the opening path, missing addresses fall back to an
                                // empty array so the join below does not receive null.
                                notificationMailsOnClosing = actionSettings.EmailAddresses ?? new string[] { };
                                notificationsCustomFieldsOnClosing = actionSettings.CustomFields;
                            }
                        }
                        else
                        {
                            if (actionSettingsNotify.MailGroupsId == null || !actionSettingsNotify.MailGroupsId . Any())
                            {
                                continue;
                            }
                            mailGroupIdsOnClosing =
                                actionSettingsNotify.MailGroupsId.Select(
                                    x =>
                                    {
                                        int id;
                                        bool success = Int32.TryParse(x, out id);
                                        if (success)
                                        {
                                            return id;
                                        }
                                        return (int?)null;
                                    })
                                              .Where(x => x != null)
                                              .Select(x => x.Value)
                                              .ToArray();
                        }
                    }
                }
            }

            // APOnOpeningRetrieveType is 1 when the last modified file is wanted, otherwise 0.
            // Address arrays are joined with ", " into one string for the form.
            var editMon = new JsonMonitoringRuleModel
            {
                Name = monitoringRule.Name,
                DateStart = monitoringRule.DateStart,
                Enable = monitoringRule.Enabled,
                Guid = monitoringRule.Guid,
                Id = monitoringRule.Id,
                Template = (monitoringRule.Template == null ? 0 : monitoringRule.Template.Id),
                Severity = (int)monitoringRule.AlertLevel,
                Frequency = monitoringRule.FrequencyValue,
                Unit = (int)monitoringRule.FrequencyUnit,
                FrequencyFailure = monitoringRule.DeviceFailureFrequencyValue,
                UnitFailure = (int)monitoringRule.DeviceFailureFrequencyUnit,
                APOnOpening = actionPoliciesOpeningEnable,
                APOnOpeningMailingLists = notificationMailGroupIds,
                APOnOpeningEmailAddresses = string.Join(", ", notificationMails),
                APOnOpeningCustomFields = notificationsCustomFields,
                APOnOpeningRetrieveFileOrDirectory = retrieveFileOrDirectory,
                APOnOpeningRetrieveType = getLastModifiedFile ? 1 : 0,
                APOnOpeningFile = retrieveFile,
                APOnOpeningCompress = compressFiles,
                APOnClosing = actionPoliciesClosingEnable,
                APOnClosingMailingLists = mailGroupIdsOnClosing,
                APOnClosingEmailAddresses = string.Join(", ", notificationMailsOnClosing),
                APOnClosingCustomFields = notificationsCustomFieldsOnClosing,
                EvaluateOr = monitoringRule.EvaluateOr,
                GroupsGranted = string.Empty,
                Editable = true,
                GroupsLocked = string.Empty,
                GroupsLockedName = string.Empty,
                GlpiOnOpening = monitoringRule.GlpiOnOpening,
                GlpiOnClosing = monitoringRule.GlpiOnClosing
            };

            // Disk and Service rules are marked read-only in the editor.
            if ((monitoringRule.TypeAlert == MonitorRuleTypeAlert.Disk) ||
                (monitoringRule.TypeAlert == MonitorRuleTypeAlert.Service))
            {
                editMon.Editable = false;
            }

            // Locked groups are worked out only when the rule has a granted-groups collection;
            // otherwise both id strings stay empty.
            if (monitoringRule.GroupsGranted != null)
            {
                foreach (GroupManual group in monitoringRule.GroupsGranted)
                {
                    // Ids are built with a trailing dash, which is trimmed below. Groups 3 and 12
                    // give "3-12-" and then "3-12".
                    editMon.GroupsGranted += $"{group.Id}-";
                }

                // Locked groups are the groups of agents still assigned to the rule, leaving out
                // unenrolled and removed ones.
                foreach (MonitoringRuleAssignedPoco assignedPoco in daoMonitoringRuleAssigned.GetAllFromRuleWithoutUnenrolledAndRemoved(monitoringRule))
                {
                    if (assignedPoco.Agent.Group != null)
                    {
                        // Locked groups are deduplicated by matching the whole id between
                        // separators, so 5 is not mistaken for part of 15-.
                        if (!("-" + editMon.GroupsLocked).Contains($"-{assignedPoco.Agent.Group.Id}-"))
                        {
                            editMon.GroupsLocked += $"{assignedPoco.Agent.Group.Id}-";
                            editMon.GroupsLockedName += $"{assignedPoco.Agent.Group.Name}-";
                        }
                    }
                }

                if (editMon.GroupsGranted . Length > 0)
                {
                    // This drops the trailing separator; the length check keeps Remove from
                    // running on an empty string.
                    editMon.GroupsGranted = editMon.GroupsGranted.Remove(editMon.GroupsGranted.Length - 1, 1);
                }

                if (editMon.GroupsLocked.Length > 0)
                {
                    editMon.GroupsLocked = editMon.GroupsLocked.Remove(editMon.GroupsLocked.Length - 1, 1);
                }
            }

            var conditionTriggers = new List<JsonMonitoringConditionTriggerModel>();
            // Removed condition triggers are left out of the editor.
            foreach (ConditionTriggerPoco conditionTrigger in monitoringRule.ConditionTriggers.Where(x => !x.Removed))
            {
                conditionTriggers . Add(
                    new JsonMonitoringConditionTriggerModel
                    {
                        Id = conditionTrigger.Id,
                        Invert = conditionTrigger.Invert,
                        Operator = ConditionTrigger.GetStringFromOperator(conditionTrigger.Operator),
                        Params = conditionTrigger.Params,
                        Property = conditionTrigger.Property,
                        Value = conditionTrigger.Value,
                        ScriptId = conditionTrigger.ScriptId,
                        ScriptName = daoFileBase.GetFileNameById(conditionTrigger.ScriptId),
                        Frequency = conditionTrigger.CheckFrequency,
                        NbOfChecking = conditionTrigger.NbOfCheckingTrigger,
                        FrequencyUnit = (int)conditionTrigger.FrequencyUnit,
                        Expression = GetConditionTriggerExpression(conditionTrigger)
                    });
            }
            editMon.ConditionTriggers = conditionTriggers;
            return Json(editMon, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Prepares a monitoring remove command for the whole rule and queues it through
        /// AddCommand; nothing is returned to the client.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "monitoring_right_manage"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void RemoveAgentFromRule(int ruleId)
        {
            DaoMonitoringRule daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            MonitoringRulePoco monitoringRule = daoMonitoringRule.Get(ruleId);

            var publisher = new PublisherMonitoring(Transaction);
            AddCommand(publisher.PrepareMonitoringCommandRemove(monitoringRule).BinaryCommand as MonitoringRuleCommand, true, false);
        }

        /// <summary>
        /// Serves one page of the agents assigned to a rule to a grid, using the grid's 1-based
        /// page number and page size.
        /// </summary>
        [HttpGet, Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetRuleListAgents(int ruleId, int page, int rows, string sidx, string sord, string filters)
        {
            DaoMonitoringRuleAssigned daoMonitoringRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction);
            // The transaction is made read-only before any query, since this action only reads.
            Transaction.DefaultReadOnly = true;

            GridFilters jsonFilters = GetGridFilters(filters);

            // Offset skips the earlier pages; page 3 with 20 rows gives offset 40.
            var parameters = new GridParameters
            {
                Offset = rows * (page - 1),
                Size = rows,
                SortProperty = sidx,
                SortOrder = sord,
                Filters = new[] { jsonFilters }
            };

            IList<RuleAgent> list = daoMonitoringRuleAssigned.GetAgents(ruleId, LoggedUser, parameters, out int count);
            // Total pages is 0 when rows is not positive and 1 when there are no records.
            // Otherwise it is rounded up, so 45 records at 20 rows give ceil(2.25) = 3.
            int json = rows <= 0 ? 0 :
                 count == 0 ? 1 : (int)Math.Ceiling(count / (float)rows);

            var jsonData = new JsonGrid
            {
                page = page.ToString(CultureInfo.InvariantCulture),
                records = count.ToString(CultureInfo.InvariantCulture),
                total = json,
                rows = list
            };

            return Json(jsonData, JsonRequestBehavior.AllowGet);
        }
        #endregion

        /// <summary>
        /// Toggles the rule's enabled state rather than only stopping it, and returns the new
        /// state, so true means the rule is now enabled. It runs in its own DaoContext, with an
        /// interceptor action that feeds the rule's columns to the async engine.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "monitoring_right_manage")]
        public bool StopMonitoringRules(int id)
        {
            bool stopped = false;
            using (DaoContext daoContext = DaoContext.CreateWithInterceptor())
            {
                var interceptorAction = new QueryBuilderInterceptorAction("StopMonitoringRule", QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns, _asyncEngine);
                daoContext.Transaction.Interceptor.AddInterceptorAction(interceptorAction);
                DaoMonitoringRule daoMonitoringRule = daoContext.Create<DaoMonitoringRule>();
                var daoMonitoringRuleAssigned = daoContext.Create<DaoMonitoringRuleAssigned>();
                MonitoringRulePoco monitoringRule = daoMonitoringRule.Get(id);
                // Target agents are gathered before the toggle, from assignments that are neither
                // unenrolled nor removed.
                List<AgentPoco> agents = daoMonitoringRuleAssigned.GetAllFromRuleWithoutUnenrolledAndRemoved(monitoringRule)
                                                                  .Select(x => x.Agent)
                                                                  .ToList();
                
                // Plugin trigger handling runs for every condition trigger, removed ones included,
                // since no filter is applied here.
                foreach (ConditionTriggerPoco ct in monitoringRule.ConditionTriggers)
                {
                    this.PluginTriggerManagement(ct);
                }

                monitoringRule.Enabled = !(monitoringRule.Enabled);
                // The checksum is recomputed after the toggle so that it reflects the new enabled
                // value sent to agents.
                monitoringRule.Md5Hash = Utils.Checksum(monitoringRule, Miletia.Common.Utils.HashAlgorithmType.Md5);
                var publisher = new PublisherMonitoring(daoContext.Transaction);
                publisher.PublishNewStateRule(agents, monitoringRule, LoggedUser);
                // The lazy GroupsGranted collection is loaded before cloning, so the clone passed
                // to the policies carries the groups.
                NHibernateUtil.Initialize(monitoringRule.GroupsGranted);
                var triggersData = new MonitoringRuleChangedTriggerData
                {
                    MonitoringRule = Utils.Clone(monitoringRule)
                };
                // Policies are evaluated on the controller's Transaction, while their commands are
                // published on the context's own transaction.
                CommandPoco[] policiesCommands = AutomaticPoliciesEngine.PerformTriggerData(Transaction, triggersData, -1);
                if (policiesCommands != null)
                {
                    Publisher.PublishPoliciesCommands(daoContext.Transaction, policiesCommands);
                }
                stopped = monitoringRule.Enabled;
            }
            return stopped;
        }

        #region Libraries

        /// <summary>
        /// Returns the names of the built-in triggers followed by those of each enabled plugin.
        /// Duplicates are not removed.
        /// </summary>
        [HttpGet, Authorize(Roles = "monitoring_right_manage")]
        public JsonResult GetTriggerList()
        {
            IList<string> triggers = new List<string>();
            triggers.Add("sys.reg.value");
            triggers.Add("sys.regexist");
            triggers.Add("sys.gen.result");
            triggers.Add("sys.serv.started");
            triggers.Add("sys.proc.exited");
            triggers.Add("sys.partition.freespace");
            triggers.Add("sys.diskdrive.health");
            triggers.Add("sys.temperature");
            triggers.Add("sys.dev.security");
            triggers.Add("sys.log.event");
            triggers.Add("file.size");
            triggers.Add("file.exist");
            triggers.Add("writefilter.cachesize.current");
            triggers.Add("writefilter.enabled");
            triggers.Add("perfcpu");
            triggers.Add("perfram");
            DaoPlugin daoPlugin = daoFactory.CreateDaoPlugin(Transaction);
            IList<PluginPoco> plugins = daoPlugin.GetAllEnabled();
            foreach (PluginPoco plugin in plugins)
            {
                IManagerPlugin managerPlugin = PluginsManager.Instance.GetPlugin(plugin.PluginIdentifier);
                // Plugins that are enabled in the database but unknown to PluginsManager, or that
                // declare no triggers, add nothing.
                if (managerPlugin == null || managerPlugin.TriggersName == null)
                {
                    continue;
                }

                for (int i = 0; i < managerPlugin.TriggersName.Count(); i++)
                {
                    triggers.Add(managerPlugin.TriggersName[i]);
                }
            }
            return Json(triggers, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the task-templates partial view; access requires the template load or all role.
        /// </summary>
        [HttpGet, Authorize(Roles = "template_right_load,template_right_all"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult TaskTemplates()
        {
            return PartialView("TaskTemplates/TaskTemplates");
        }
        #endregion
        #endregion

        #region Common methods
        /// <summary>
        /// Maps stored categories, with their template counts, to view models. A default Category
        /// is put first unless one already has id 0. Ids [4, 9] give [default, 4, 9], [0, 4] stays
        /// as it is, and an empty list gives just the default entry, because All is true on empty
        /// input.
        /// </summary>
        private Category[] GetAllCategories()
        {
            Category[] categories = _daoCategory.GetAllWithUsage().Select(x => new Category
            {
                Id = x.Id,
                Name = x.Name,
                NbTaskTemplates = x.NbTemplates
            }).ToArray();

            if (categories.All(x => x.Id != 0))
            {
                categories = (new[] { new Category() }).Concat(categories).ToArray();
            }

            return categories;
        }
        #endregion

        #region Categories

        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_load,template_right_all"),
         OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetCategories()
        {
            Category[] categories = GetAllCategories();
            return Json(categories, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_load,template_right_all"),
         OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetManageableCategories()
        {
            // Only super admins get the categories; every other user gets an empty array rather
            // than an error.
            Category[] categories = Miletia.Manager.Common.Utils.ManagerCommon.IsSuperAdmin(LoggedUser) ? GetAllCategories() : new Category[0];
            return Json(categories, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_all"),
         OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult AddCategory(string name)
        {
            // Whitespace-only names are rejected with the same exception as null.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException("name");
            }

            // Names must be unique; an existing category with that name stops the add with a
            // localized error.
            CategoryPoco category = _daoCategory.Get(name);
            if (category != null)
            {
                throw new LocalizedException("TaskTemplatesLibrary_Error_CategoryExisting", name);
            }

            category = new CategoryPoco { Name = name };
            _daoCategory.Save(category);
            // The category is read back after Save, using the id read from the entity, so the
            // reply includes the template count.
            CategoryPoco updatedCategory = _daoCategory.GetWithUsage(category.Id);
            var result = new Category { Id = updatedCategory.Id, Name = updatedCategory.Name, NbTaskTemplates = updatedCategory.NbTemplates };
            return Json(result, JsonRequestBehavior.AllowGet);
        }
        #endregion
    }
}
