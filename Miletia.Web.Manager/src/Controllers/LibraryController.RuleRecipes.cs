/*
 * Keeps hidden automatic-policy recipes in step with a monitoring rule's notification and GLPI
 * settings, and serves rule load, delete-check, removal and notification-detail requests. Each
 * save helper looks up the rule's existing recipes for one trigger type through a DaoRecipe built
 * on the controller's shared Transaction. It then deletes, updates or leaves each recipe, and
 * creates a new one only when none of the wanted kind survived. RemoveRule instead works inside
 * its own DaoContext, soft-deleting the rule and its conditions and dropping its incident recipes.
 * GetOpenedIncidentNotificationDetails merges the mail settings of every enabled open-incident
 * recipe into one summary object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Monitoring;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Tools;
using Miletia.Manager.AutomaticPolicies.Trigger;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Engine;
using Miletia.Manager.Monitoring;
using Miletia.Manager.PluginsEngine;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;

using IncidentTrigger = Miletia.Manager.AutomaticPolicies.Trigger.IncidentTrigger;
using TriggerType = Miletia.Common.AutomaticPolicies.TriggerType;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController : WebController
    {
        /// <summary>
        /// Enables, updates or deletes the single GLPI recipe for this rule and trigger type. The
        /// four outcomes: found and disabled deletes it, found and enabled updates it, missing and
        /// enabled creates one, missing and disabled does nothing.
        /// </summary>
        void SaveOrUpdateRecipeGlpi(MonitoringRulePoco rule, TriggerType triggerType, bool enabled)
        {
            DaoRecipe daoRecipe = daoFactory.CreateDaoRecipe(Transaction);
            // "GLPI" is passed where the mail helpers pass null, so only recipes matching that
            // name come back here.
            IList<RecipePoco> recipe = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, rule, triggerType, "GLPI");

            RecipePoco recipePoco = null;
            if (recipe != null && recipe.Any())
            {
                // Only the first match is handled; any further GLPI recipes in the list are
                // neither updated nor deleted.
                recipePoco = recipe.FirstOrDefault();
            }

            if (recipePoco != null)
            {
                if (!enabled)
                {
                    daoRecipe.Delete(recipePoco);
                    return;
                }
                ((IncidentTrigger)recipePoco.TriggerSetting.Settings).MonitoringRule = rule;
                recipePoco.Enable = true;
                // Recipes managed here are always stored hidden, on creation paths elsewhere and
                // on every update here.
                recipePoco.Hidden = true;
                recipePoco.ModifiedDate = DateTime.UtcNow;
                daoRecipe.Update(recipePoco);
                return;
            }
            if (enabled)
            {
                CreateRecipeForGlpi(daoRecipe, rule, triggerType);
            }
        }

        /// <summary>
        /// Syncs the mail recipes fired when an incident of this rule is closed, driven by
        /// model.APOnClosing.
        /// </summary>
        void SaveOrUpdateRecipeMailNotificationForCloseTrigger(MonitoringRulePoco rule, JsonMonitoringRuleModel model)
        {
            DaoRecipe daoRecipe = daoFactory.CreateDaoRecipe(Transaction);
            IList<RecipePoco> recipe = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, rule, TriggerType.IncidentClosed, null);
            bool createRecipeMailNotification = false;
            // Recipients and custom fields come from the same APOnOpening* model fields that the
            // open-trigger helper uses, so both triggers send to the same addresses.
            MailParameters mailParameters = new MailParameters
            {
                MailingLists = model.APOnOpeningMailingLists,
                EmailAddresses = ManagerCommon.SplitEmailAddresses(model.APOnOpeningEmailAddresses),
                CustomFields = model.APOnOpeningCustomFields
            };

            if (recipe != null && recipe.Any())
            {
                foreach (RecipePoco recipePoco in recipe)
                {
                    // With closing notifications turned off, every recipe for the trigger is
                    // deleted and nothing is created afterwards.
                    if (!model.APOnClosing)
                    {
                        daoRecipe.Delete(recipePoco);
                        continue;
                    }
                    // Older notification-style actions are dropped so that only SendMailAction
                    // recipes remain for this trigger.
                    if (recipePoco.ActionSetting.Settings is SendNotificationAction || recipePoco.ActionSetting.Settings is SendAdvancedNotificationAction)
                    {
                        daoRecipe.Delete(recipePoco);
                        continue;
                    }
                    // Any action that is not one of the two notification types is treated as a
                    // SendMailAction; another action type would make the cast on the next line
                    // throw InvalidCastException.
                    createRecipeMailNotification = true;
                    SendMailAction sendMailAction = (SendMailAction)recipePoco.ActionSetting.Settings;
                    sendMailAction.MailingLists = mailParameters.MailingLists;
                    sendMailAction.EmailAddresses = mailParameters.EmailAddresses;
                    sendMailAction.CustomFields = mailParameters.CustomFields;
                    recipePoco.Enable = true;
                    recipePoco.ModifiedDate = DateTime.UtcNow;
                    ((IncidentTrigger)recipePoco.TriggerSetting.Settings).MonitoringRule = rule;
                    recipePoco.Hidden = true;
                    daoRecipe.Update(recipePoco);
                }
            }
            // A new recipe is created only when closing mail is on and no existing mail recipe was
            // updated. Example: the list holds one SendNotificationAction recipe, APOnClosing is
            // true, so that recipe is deleted, the flag stays false and a fresh mail recipe is
            // created.
            if (!model.APOnClosing || createRecipeMailNotification) return;
            CreateRecipeForMailNotification(daoRecipe, rule, TriggerType.IncidentClosed, mailParameters);
        }

        /// <summary>
        /// Syncs the mail recipes fired when an incident of this rule opens, choosing between plain
        /// mail and mail with an attached file or directory.
        /// </summary>
        void SaveOrUpdateRecipeMailNotificationForOpenTrigger(MonitoringRulePoco rule, JsonMonitoringRuleModel model)
        {
            DaoRecipe daoRecipe = daoFactory.CreateDaoRecipe(Transaction);
            IList<RecipePoco> recipe = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, rule, TriggerType.IncidentOpen, null);
            bool createRecipeMailNotification = false;
            MailParameters mailParameters = new MailParameters
            {
                MailingLists = model.APOnOpeningMailingLists,
                EmailAddresses = ManagerCommon.SplitEmailAddresses(model.APOnOpeningEmailAddresses),
                CustomFields = model.APOnOpeningCustomFields
            };

            if (recipe != null && recipe.Any())
            {
                foreach (RecipePoco recipePoco in recipe)
                {
                    if (!model.APOnOpening)
                    {
                        daoRecipe.Delete(recipePoco);
                        continue;
                    }
                    SendMailAction sendMailAction;
                    // The attachment type must be tested first: the assignment below shows it is a
                    // SendMailAction, so testing SendMailAction first would also match attachment
                    // recipes.
                    if (recipePoco.ActionSetting.Settings is SendMailWithAttachmentAction sendMailWithAttachmentAction)
                    {
                        // An attachment recipe survives only while file retrieval is switched on;
                        // otherwise it is deleted and, since the flag stays false, a plain mail
                        // recipe is created after the loop.
                        if (!model.APOnOpeningRetrieveFileOrDirectory)
                        {
                            daoRecipe.Delete(recipePoco);
                            continue;
                        }
                        sendMailWithAttachmentAction.Attachment = model.APOnOpeningFile;
                        sendMailWithAttachmentAction.CompressAttachment = model.APOnOpeningCompress;
                        // Only a retrieve type of exactly 1 sets GetLastModified; every other
                        // value clears it.
                        sendMailWithAttachmentAction.GetLastModified = model.APOnOpeningRetrieveType == 1;
                        sendMailAction = sendMailWithAttachmentAction;
                    }
                    else if (recipePoco.ActionSetting.Settings is SendMailAction sendMailAction2)
                    {
                        // The reverse rule holds here: a plain mail recipe is deleted when file
                        // retrieval is switched on, so switching modes always replaces the recipe
                        // instead of converting it.
                        if (model.APOnOpeningRetrieveFileOrDirectory)
                        {
                            daoRecipe.Delete(recipePoco);
                            continue;
                        }
                        sendMailAction = sendMailAction2;
                    }
                    else
                    {
                        // Any other action type, such as the notification actions, is removed from
                        // this trigger.
                        daoRecipe.Delete(recipePoco);
                        continue;
                    }
                    
                    
                    // Settings shared by both mail variants are applied once here, after the
                    // variant-specific branch has set sendMailAction.
                    sendMailAction.MailingLists = mailParameters.MailingLists;
                    sendMailAction.EmailAddresses = mailParameters.EmailAddresses;
                    sendMailAction.CustomFields = mailParameters.CustomFields;
                    recipePoco.Enable = true;
                    recipePoco.ModifiedDate = DateTime.UtcNow;
                    createRecipeMailNotification = true;
                    ((IncidentTrigger)recipePoco.TriggerSetting.Settings).MonitoringRule = rule;
                    recipePoco.Hidden = true;
                    daoRecipe.Update(recipePoco);
                }
            }
            // Nothing is created when opening mail is off or when at least one matching recipe was
            // updated in the loop above.
            if (!model.APOnOpening || createRecipeMailNotification)
            {
                return;
            }
            if (!model.APOnOpeningRetrieveFileOrDirectory)
            {
                CreateRecipeForMailNotification(daoRecipe, rule, TriggerType.IncidentOpen, mailParameters);
                return;
            }
            // The attachment options are copied onto the shared parameters only on this path, so
            // the plain-mail creation above never sees them.
            mailParameters.Attachment = model.APOnOpeningFile;
            mailParameters.CompressAttachment = model.APOnOpeningCompress;
            mailParameters.GetLastModified = model.APOnOpeningRetrieveType == 1;
            CreateRecipeForMailNotificationWithAttachments(daoRecipe, rule, TriggerType.IncidentOpen, mailParameters);
        }

        /// <summary>
        /// Links a condition trigger to the first installed plugin that declares the condition's
        /// Property among its trigger names.
        /// </summary>
        void PluginTriggerManagement(ConditionTriggerPoco conditionPoco)
        {
            foreach (PluginPoco pluginPoco in daoFactory.CreateDaoPlugin(Transaction).GetAllInstalled())
            {
                IManagerPlugin plugin = PluginsManager.Instance.GetPlugin(pluginPoco.PluginIdentifier);
                // Plugins whose identifier does not resolve to a loaded plugin, or that declare no
                // trigger names, are skipped. If no plugin matches, the condition is left
                // unchanged.
                if (plugin != null && plugin.TriggersName != null && plugin.TriggersName.Contains(conditionPoco.Property))
                {
                    try
                    {
                        // PluginName is assigned before GetTriggerAction runs, so if that call
                        // throws, the condition keeps the plugin name without an action.
                        conditionPoco.PluginName = plugin.PluginName;
                        conditionPoco.PluginAction = plugin.GetTriggerAction(conditionPoco.Property);
                    }
                    catch (Exception)
                    {
                        Logger.GetLogger(this).Error("Error with the trigger of the plugin : {0}", plugin.PluginName);
                    }
                    // The scan stops at the first matching plugin, even when its action lookup
                    // failed and was only logged.
                    break;
                }
            }
        }
        /// <summary>
        /// Registers the condition on the file entity referenced by its ScriptId and saves that
        /// file, so the file's MonitoringConditions collection carries the link.
        /// </summary>
        void AttachFileToRule(ConditionTriggerPoco conditionPoco)
        {
            DaoFileBase daoFile = daoFactory.CreateDaoFileBase(Transaction);
            FileBasePoco poco = daoFile.GetById(conditionPoco.ScriptId);
            poco.MonitoringConditions.Add(conditionPoco);
            daoFile.SaveOrUpdate(poco);
        }

        /// <summary>
        /// Output caching is disabled so each request reloads the rule from the database.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), HttpGet]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public void LoadRule(int ruleId)
        {
            MonitoringRulePoco poco = daoFactory.CreateDaoMonitoringRule(Transaction).Get(ruleId);
            PublisherMonitoring pubMonitoringRule = new PublisherMonitoring(Transaction);

            IList<MonitorRule> monitoringRules = new List<MonitorRule>();
            monitoringRules.Add(pubMonitoringRule.ExtractEntity(poco));

            MonitoringRuleCommand cmd = new MonitoringRuleCommand
            {
                Model = new MonitoringRuleModel
                {
                    Actions = MonitoringRuleActions.Edit,
                    MonitorRules = monitoringRules
                }
            };
            // The localized command-name template is filled with the rule's name as its first
            // placeholder.
            cmd.CommandName = string.Format(Localization.Instance["Monitoring_command_load"], poco.Name);
            AddCommand(cmd, true, false);
        }

        /// <summary>
        /// Lists the recipes that still reference the rule, so the client can warn before deletion;
        /// an empty list means no recipe depends on it.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "monitoring_right_manage")]
        public JsonResult CanDeleteRule(int ruleId)
        {
            List<object> ret = new List<object>();
            // Only recipes returned by GetAllWithDeployRule are scanned, and each is checked both
            // by its actions and by its conditions.
            IList<RecipePoco> recipePocos = daoFactory.CreateDaoRecipe(Transaction).GetAllWithDeployRule();
            IList<int> recipeIds = new List<int>();

            foreach (RecipePoco recipePoco in recipePocos)
            {
                // Fallback display name for unnamed recipes: the localized label for the trigger
                // type, with any "..." removed. Example: a label "When an incident opens..."
                // becomes "When an incident opens".
                string defaultname = Localization.Instance["AutoPolicies_Trigger_" + ((TriggerType)recipePoco.TriggerSetting.TypeTrigActSetting).StoredName()].Replace("...", "");

                // ActionsSetting may be null; the null-conditional then yields null and the action
                // check is skipped.
                IEnumerable<TrigActSettingsPoco> results = recipePoco.ActionsSetting?.Where(x => x.Settings is DeployRuleAction);
                if (results != null)
                {
                    foreach (TrigActSettingsPoco item in results)
                    {
                        // The recipeIds check keeps each recipe in the result once, even when
                        // several of its actions deploy this rule.
                        if ((((DeployRuleAction)item.Settings).RuleId == ruleId) && !recipeIds.Contains(recipePoco.Id))
                        {
                            recipeIds.Add(recipePoco.Id);
                            ret.Add(new
                            {
                                id = (recipePoco.Id),
                                name = !string.IsNullOrEmpty(recipePoco.Name) ? recipePoco.Name : defaultname
                            });
                        }
                    }
                }

                foreach (TrigActSettingsPoco item in recipePoco.ConditionSetting)
                {
                    // A conformity condition points at the rule through TemplateId; the same
                    // recipeIds check stops a recipe from being listed again if its actions
                    // already matched.
                    if (item.TypeTrigActSetting == (int)TriggerType.ByConformity && item.TemplateId == ruleId && !recipeIds.Contains(recipePoco.Id))
                    {
                        recipeIds.Add(recipePoco.Id);
                        ret.Add(new
                        {
                            id = (recipePoco.Id),
                            name = !string.IsNullOrEmpty(recipePoco.Name) ? recipePoco.Name : defaultname
                        });
                    }
                }
            }
            return Json(ret, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Soft-deletes a rule and returns whether it was enabled at the time of removal.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "monitoring_right_manage")]
        public bool RemoveRule(int id)
        {
            bool retValue = false;
            // Runs in its own DaoContext with an interceptor action named "RemoveMonitoringRule"
            // registered on its transaction before any DAO is created from it.
            using (DaoContext context = DaoContext.CreateWithInterceptor(false))
            {
                QueryBuilderInterceptorAction interceptor = new QueryBuilderInterceptorAction("RemoveMonitoringRule",
                    QueryBuilderMonitoringRuleDetails.MonitoringRuleColumns, _asyncEngine
                );
                context.Transaction.Interceptor.AddInterceptorAction(interceptor);

                DaoMonitoringRule daoMonitoringRule = context.Create<DaoMonitoringRule>();
                DaoMonitoringRuleAssigned daoMonitoringRuleAssigned = context.Create<DaoMonitoringRuleAssigned>();

                MonitoringRulePoco rule = daoMonitoringRule.Get(id);
                // The rule row is kept and flagged Removed; its template and granted groups are
                // cleared.
                rule.Removed = true;
                rule.Template = null;
                rule.GroupsGranted = new List<GroupManual>();

                // Assigned agents are read before the recipes and conditions are changed; only
                // enrolled ones receive the removal below.
                IList<MonitoringRuleAssignedPoco> alreadyAssignedAgents =
                    daoMonitoringRuleAssigned.GetAllNotRemovedFromRule(rule);

                DaoRecipe daoRecipe = context.Create<DaoRecipe>();

                // Every open-incident recipe is deleted, whereas the closed-incident lookup below
                // returns one recipe at most.
                IList<RecipePoco> recipePocos = AutomaticPoliciesEngine.GetRecipesForTriggerTypeAndRule(daoRecipe, rule, TriggerType.IncidentOpen);
                if (recipePocos != null && recipePocos.Any())
                {
                    foreach (RecipePoco recipePoco in recipePocos)
                    {
                        daoRecipe.Delete(recipePoco);
                    }
                }

                RecipePoco incidentClosedRecipe = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRule(daoRecipe, rule, TriggerType.IncidentClosed);
                if (incidentClosedRecipe != null)
                {
                    daoRecipe.Delete(incidentClosedRecipe);
                }

                DaoConditionTrigger daoConditionTrigger = context.Create<DaoConditionTrigger>();

                // Condition triggers are flagged Removed and saved one by one rather than deleted.
                foreach (ConditionTriggerPoco conditionTrigger in rule.ConditionTriggers)
                {
                    conditionTrigger.Removed = true;
                    daoConditionTrigger.SaveOrUpdate(conditionTrigger);
                }

                List<AgentPoco> agents = (alreadyAssignedAgents.Where(x => x.Agent.EnrollementState == EnrollementState.Enroll).Select(x => x.Agent)).ToList();

                // Publishing is skipped when no assigned agent is enrolled. PublisherMonitoring is
                // built on the controller's Transaction, not on the context's.
                if (agents.Count > 0)
                {
                    PublisherMonitoring publisherRule = new PublisherMonitoring(Transaction);
                    publisherRule.PublishRemoveRule(agents, rule, false);
                }
                // Enabled is not modified by this method, so the value returned is the rule's
                // state at removal.
                retValue = rule.Enabled;
                // Pending changes in this context's session are flushed before the using block
                // disposes the context.
                context.Transaction.Session.Flush();
            }
            return retValue;
        }


        /// <summary>
        /// Returns the open- and closed-incident notification summaries for a rule, plus its
        /// template name, which is null when the rule has no template.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), HttpGet]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetExtraIncidentAndRuleDetails(int incidentId, int ruleId)
        {
            DaoRecipe daoRecipe = daoFactory.CreateDaoRecipe(Transaction);
            MonitoringRulePoco monitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction).Get(ruleId);

            var ret = new
            {
                OpenedIncidentNotificationDetails = GetOpenedIncidentNotificationDetails(Transaction, daoRecipe, monitoringRule),
                ClosedIncidentNotificationDetails = GetClosedIncidentNotificationDetails(Transaction, daoRecipe, monitoringRule),
                RuleName = monitoringRule.Template?.Name
            };
            return Json(ret, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns null when the rule has no open-incident recipes; when recipes exist but all are
        /// disabled, an empty details object is returned instead.
        /// </summary>
        OpenedIncidentNotificationDetails GetOpenedIncidentNotificationDetails(DaoTransaction daoTransaction, DaoRecipe daoRecipe, MonitoringRulePoco monitoringRule)
        {
            IList<RecipePoco> recipes = AutomaticPoliciesEngine.GetRecipesForTriggerTypeAndRule(daoRecipe, monitoringRule, TriggerType.IncidentOpen);
            if (recipes == null || !recipes.Any())
            {
                return null;
            }
            OpenedIncidentNotificationDetails openedIncidentNotificationDetails = new OpenedIncidentNotificationDetails();
            foreach (RecipePoco r in recipes)
            {
                if (!r.Enable)
                {
                    continue;
                }
                // Action types are tested from most to least specific, and each handled branch
                // continues, so a recipe contributes through exactly one branch.
                ISettings settings = r.ActionSetting.Settings;
                string[] mailingLists;
                SendNotificationAction sendNotificationAction;
                if ((sendNotificationAction = settings as SendNotificationAction) != null)
                {
                    mailingLists = BuildMailingListNames(sendNotificationAction.MailGroupsId);
                    // Union drops duplicates across recipes, and the Where filter removes blank
                    // names before the result is stored back.
                    openedIncidentNotificationDetails.MailingLists = openedIncidentNotificationDetails.MailingLists.Union(mailingLists).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    continue;
                }

                SendAdvancedNotificationAction sendAdvancedNotificationAction;
                if ((sendAdvancedNotificationAction = settings as SendAdvancedNotificationAction) != null)
                {
                    mailingLists = BuildMailingListNames(sendAdvancedNotificationAction.MailGroupIds);
                    openedIncidentNotificationDetails.MailingLists = openedIncidentNotificationDetails.MailingLists.Union(mailingLists).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    // Attachment is overwritten by each matching recipe, so the last enabled
                    // recipe with an attachment decides the value shown.
                    openedIncidentNotificationDetails.Attachment = sendAdvancedNotificationAction.Files.FirstOrDefault();
                    continue;
                }

                SendMailWithAttachmentAction sendMailWithAttachmentAction;
                // This must run before the SendMailAction test, because an attachment action also
                // passes that test and would lose its Attachment.
                if ((sendMailWithAttachmentAction = settings as SendMailWithAttachmentAction) != null)
                {
                    string[] mailingListAdd = BuildMailingListNames(sendMailWithAttachmentAction.MailingLists);
                    // Custom fields are resolved against the rule's granted groups through the
                    // supplied transaction before being merged.
                    string[] defaultmailfields = BuildEmailCustomFields(daoTransaction, sendMailWithAttachmentAction.CustomFields, monitoringRule.GroupsGranted);
                    openedIncidentNotificationDetails.MailingLists = openedIncidentNotificationDetails.MailingLists.Union(mailingListAdd).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    openedIncidentNotificationDetails.EmailAddresses = openedIncidentNotificationDetails.EmailAddresses.Union(sendMailWithAttachmentAction.EmailAddresses).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    openedIncidentNotificationDetails.CustomFields = openedIncidentNotificationDetails.CustomFields.Union(defaultmailfields).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    openedIncidentNotificationDetails.Attachment = sendMailWithAttachmentAction.Attachment;
                    continue;
                }

                SendMailAction sendMailAction;
                if ((sendMailAction = settings as SendMailAction) != null)
                {
                    // Plain mail recipes merge mailing lists, addresses and custom fields but
                    // never touch Attachment.
                    string[] mailAddingList = BuildMailingListNames(sendMailAction.MailingLists);
                    string[] defaultMailFields = BuildEmailCustomFields(daoTransaction, sendMailAction.CustomFields, monitoringRule.GroupsGranted);
                    openedIncidentNotificationDetails.MailingLists = openedIncidentNotificationDetails.MailingLists.Union(mailAddingList).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    openedIncidentNotificationDetails.EmailAddresses = openedIncidentNotificationDetails.EmailAddresses.Union(sendMailAction.EmailAddresses).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    openedIncidentNotificationDetails.CustomFields = openedIncidentNotificationDetails.CustomFields.Union(defaultMailFields).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                }
            }
            return openedIncidentNotificationDetails;
        }
    }
}
