/*
 * Serves controller actions that remove downloaded files, cancel pending uploads, delete or pause
 * and resume recurrent task configurations, and turn monitoring trigger conditions into
 * localization-key expressions for the view. Every data access goes through DAOs bound to the
 * request's shared Transaction, so all changes in one action are committed together. Actions that
 * change files or tasks end by asking _asyncEngine to refresh the matching client lists. The
 * recurrent-task actions first change the state of the configuration's previous and next tasks,
 * which may raise cancel or complete triggers, and only then save or delete the configuration.
 * Mailing-list and notification helpers use one rule: a configured group name, or else a localized
 * default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Common;
using Miletia.Common.Commands;
using Miletia.Common.Windows;
using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Manager;
using Miletia.Controllers.Web.Common;
using Miletia.Dao.Repository.WebManager;
using Miletia.Engine.Pulse;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Engines;
using Miletia.MonitoringEngine;
using Miletia.SchedulingEngine;
using Miletia.VncSecureEngine;
using Miletia.Web.Manager.Extension;
using Miletia.Web.Api;
using Miletia.Web.Manager.Models;
using Miletia.Web.Server.Administration;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using SignalR;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Web.Manager.Models.PatchManagement;
using EventArgs = System.EventArgs;
using Task = System.Threading.Tasks.Task;
using Web = Miletia.Common.Web;

namespace Miletia.Web.Manager.Controllers
{
    public partial class LibraryController : WebController
	{
        #region Methods
        #region File

        //POST  : /Library/RemoveDownloadFromSelection
        /// <summary>
        /// Action applied when jGrid with files sends a Remove reqeust
        /// after confirmation
        /// </summary>
        /// <param name="downLoadIdList">List of ids from jGrid table for files to remove</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void RemoveDownloadFromSelection(IEnumerable<int> downLoadIdList)
        {
            // The DAO shares the request Transaction, so each lookup and deletion in the loop
            // belongs to one unit of work.
            var daoFileAgent = new DaoFactory().CreateDaoFileAgent(Transaction);
            // Each id is handled on its own. A file that IsUsed reports as still referenced is
            // skipped and its usage details are collected instead, so one such file does not stop
            // the others from being removed.
            foreach (var i in downLoadIdList)
            {
                FileAgentPoco file = daoFileAgent.Get(i);
                if (!Dao.Repository.File.DaoFileBase<FileBasePoco, int>.IsUsed(file))
                    RemoveDownload(file, daoFileAgent);
                else
                {
                   // The details describe where the file is still used, so the caller can later
                   // explain why it was kept.
                   JsonDeleteFileModel jSonFileModel =  GetFileInUseDetails(file);
                   notRemovableFiles.Add(jSonFileModel);
                }
            }

            // The refresh runs once after the loop, however many files were removed or kept.
            _asyncEngine.RefreshDownloadsList();
        }

        //POST : Library/CancelUpload
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "resources_right")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void CancelUpload(Guid uploadId)
        {
            // The upload is looked up by its Guid. An unknown id finds nothing, and the action
            // does nothing.
            var daoFile = new DaoFactory().CreateDaoFileBase(Transaction);
            FileBasePoco file = daoFile.Get(uploadId);
            if (file != null)
            {
                // The stored file is named only by the record's Guid inside the repository folder,
                // with no extension.
                FileInfo filePath = new FileInfo(Path.Combine(GetRepositoryFileFolder(), file.Guid.ToString()));
                // A failure to delete the file from disk is only logged as a warning, so the
                // database record below is still deleted.
                try
                {
                    if (filePath.Exists)
                    {
                        filePath.Delete();
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this).Warn("Error when deleted file", ex);
                }

                // The record is removed even when the physical file could not be deleted.
                daoFile.Delete(file);
            }
        }

        #endregion
        #region Mailing List

        /// <summary>
        /// Overload for ids that arrive as strings. Entries that are not integers are dropped
        /// without error. Example: {"2","x","7"} becomes {2,7}, which yields a name only for group
        /// 2, because 7 is out of range.
        /// </summary>
        private static string[] BuildMailingListNames(string[] mailingLists)
        {
            if (mailingLists == null)
            {
                return Array.Empty<string>();
            }

            return BuildMailingListNames(
                mailingLists
                .Select(x => {
                    // A nullable result marks a failed parse, and the Where below filters it out.
                    if (int.TryParse(x, out var value))
                        return new int?(value);
                    else
                        return new int?();
                })
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .ToArray()
            );
        }

        /// <summary>
        /// Maps group numbers 1 to 5 to display names, keeping input order and any duplicates.
        /// Numbers outside that range map to null and are filtered out.
        /// </summary>
        private static string[] BuildMailingListNames(int[] mailingLists)
        {
            if (mailingLists == null)
            {
                return Array.Empty<string>();
            }

            return mailingLists
                .Select(x => {
                    string mailName = null;
                    switch (x)
                    {
                        case 1:
                            // Each group number has its own configuration key for a custom name.
                            mailName = DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name); break;
                        case 2:
                            mailName = DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name); break;
                        case 3:
                            mailName = DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name); break;
                        case 4:
                            mailName = DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name); break;
                        case 5:
                            mailName = DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name); break;
                        default:
                            // Returning null here skips the localization fallback, so an unknown
                            // number never produces a name.
                            return null;
                    }

                    if (!string.IsNullOrEmpty(mailName))
                    {
                        return mailName;
                    }

                    // The localized default is used when no custom name is configured. Example: x
                    // = 3 with an empty configured name gives the text for key
                    // "Mail_Grouping_Group3".
                    return Localization.Instance[$"Mail_Grouping_Group{x}"];
                })
                .Where(x => x != null)
                .ToArray();
        }

        /// <summary>
        /// Resolves custom field ids to their names through the custom-field DAO. When groups are
        /// given, their scope narrows the lookup. When groups is null, a null scope is passed.
        /// </summary>
        private string[] BuildEmailCustomFields(DaoTransaction daoTransaction, int[] emailCustomFields, IList<GroupManual> groups = null)
        {
            if(emailCustomFields == null)
            {
                return Array.Empty<string>();
            }

            return daoFactory.CreateDaoCustomField(daoTransaction)
                .GetEmailCustomFields(emailCustomFields, groups?.GetScope())
                .Select(x => x.CustomFieldName)
                .ToArray();
        }


        #endregion

        #region Recurrent dans manager 


		//POST : Library/DeleteRecurrent
		[AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "recurrent_task_config")]
		public void DeleteRecurrent(int id)
		{
            // Deletion order matters: active tasks are canceled and detached first, then the
            // configuration's task links are cleared, and only then is the configuration itself
            // deleted.
            DaoFactory factory = new DaoFactory();
            DaoConfigurationTaskRecurrent daoConfig = factory.CreateDaoConfigurationTaskRecurrent(Transaction);
            DaoTaskRecurrent daoRecurrent = factory.CreateDaoTaskRecurrent(Transaction);
			ConfigurationTaskRecurrent confFetched = daoConfig.Get(id);
			// Only tasks the DAO reports as active for this configuration are detached. Other
			// tasks are not touched here.
			var activeTasks = daoRecurrent.GetAllActiveFromConfiguration(confFetched);
            foreach (TaskRecurrentPoco recurrent in activeTasks)
            {
                // Each active task is saved with Configuration set to null, so it stays in the
                // store without pointing at the configuration about to be deleted.
                DeleteRecurrentTask(recurrent, daoRecurrent);
            }
			// The links to the previous and next task are cleared and saved with Update before
			// Delete, so the deleted row no longer points at task rows that remain.
			confFetched.NextTask = null;
			confFetched.PreviousTask = null;
			daoConfig.Update(confFetched);
			daoConfig.Delete(confFetched);

			// Clients reload both the recurrent task list and the command list to reflect the
			// removal.
			_asyncEngine.RefreshTasksList(TaskType.RecurrentTask);
            _asyncEngine.RefreshCommandsList();
		}

        //POST : Library/StopRecurrent
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "recurrent_task_config")]
        public void StopRecurrent(int id)
		{
            // Acts as a toggle, not a one-way stop: each call flips Disabled. An unknown id does
            // nothing.
            DaoFactory factory = new DaoFactory();
		    DaoTaskRecurrent daoRecurrent = factory.CreateDaoTaskRecurrent(Transaction);
			DaoConfigurationTaskRecurrent daoConfig = factory.CreateDaoConfigurationTaskRecurrent(Transaction);
			ConfigurationTaskRecurrent confFetched = daoConfig.Get(id);
			if (null != confFetched)
			{
				// Example: Disabled false becomes true, so both linked tasks are canceled. Calling
				// it again makes it false, and their states are recomputed.
				confFetched.Disabled = !confFetched.Disabled;
				if (confFetched.Disabled) //here it's already reversed and so !disabled is an enable
				{
					// Both helpers accept a null task, so a configuration with no previous or next
					// task is handled.
					StopRecurrentTask(confFetched.PreviousTask);
					StopRecurrentTask(confFetched.NextTask);
				}
				else
				{
					PlayedRecurrentTask(confFetched.PreviousTask);
					PlayedRecurrentTask(confFetched.NextTask);
				}
				// The state changes above are only in memory until these saves run within the
				// shared transaction.
				daoRecurrent.SaveOrUpdate(confFetched.PreviousTask);
				// A configuration may have no next task yet, so that save is conditional.
				if (null != confFetched.NextTask)
				{
					daoRecurrent.SaveOrUpdate(confFetched.NextTask);
				}
				daoConfig.SaveOrUpdate(confFetched);
				_asyncEngine.RefreshTasksList(TaskType.RecurrentTask);
                _asyncEngine.RefreshCommandsList();
			}
		}

		/// <summary>
		/// Only pending tasks (SCHEDULED or NOT_RUNNING) are marked CANCELED and raise a trigger.
		/// Running or finished tasks keep their state but are still detached from the
		/// configuration.
		/// </summary>
		private void DeleteRecurrentTask(TaskRecurrentPoco recurrentTask, DaoTaskRecurrent daoTaskRecurrent)
		{
			if (recurrentTask.State == TaskPoco.TaskResponseState.SCHEDULED || recurrentTask.State == TaskPoco.TaskResponseState.NOT_RUNNING)
			{
				recurrentTask.State = TaskPoco.TaskResponseState.CANCELED;
				// Publishes an ONTASK_CANCELED trigger for the task inside the same transaction,
				// with the manager as publisher.
				Publisher.CreateAndPerformTaskDataTrigger(recurrentTask, null, Transaction, TriggerType.ONTASK_CANCELED, false, PublisherType.Manager, 0);
			}
			recurrentTask.Configuration = null;
			daoTaskRecurrent.SaveOrUpdate(recurrentTask);
		}

		/// <summary>
		/// Unlike the delete path, a RUNNING task is also canceled here. The method does not save
		/// anything; the caller persists the task.
		/// </summary>
		private void StopRecurrentTask(TaskRecurrentPoco recurrentTask)
		{
			if (recurrentTask != null)
			{
				if (recurrentTask.State == TaskPoco.TaskResponseState.SCHEDULED || recurrentTask.State == TaskPoco.TaskResponseState.NOT_RUNNING || recurrentTask.State == TaskPoco.TaskResponseState.RUNNING)
				{
					recurrentTask.State = TaskPoco.TaskResponseState.CANCELED;
                    Publisher.CreateAndPerformTaskDataTrigger(recurrentTask, null, Transaction, TriggerType.ONTASK_CANCELED, false, PublisherType.Manager, 0);
				}
			}
		}

		/// <summary>
		/// Reverses StopRecurrentTask only for tasks that are CANCELED, choosing the new state from
		/// the current time. A start still in the future gives SCHEDULED. A stop date not yet
		/// passed gives RUNNING if any assigned agent is running, or NOT_RUNNING otherwise. Once
		/// the stop date has passed, the result is FINISHED.
		/// </summary>
		private void PlayedRecurrentTask(TaskRecurrentPoco recurrentTask)
		{
			if (recurrentTask != null && recurrentTask.State == TaskPoco.TaskResponseState.CANCELED)
			{
				// Example: DateScheduled is tomorrow, so the task simply goes back to SCHEDULED
				// and no trigger is raised.
				if (recurrentTask.DateScheduled >= DateTime.Now)
				{
					recurrentTask.State = TaskPoco.TaskResponseState.SCHEDULED;
					return;
				}
                // The task's window is still open, so its state comes from whether any assigned
                // agent reports Running.
                if (recurrentTask.DateStop >= DateTime.Now)
				{
                    if (recurrentTask.AssignedAgents.Any(t => t.Running))
					{
                        recurrentTask.State = TaskPoco.TaskResponseState.RUNNING;
						return;
					}
                    recurrentTask.State = TaskPoco.TaskResponseState.NOT_RUNNING;
					return;
                }
                // The window has already closed, so resuming finishes the task and publishes
                // ONTASK_COMPLETED, the only path here that raises a completion trigger.
                recurrentTask.State = TaskPoco.TaskResponseState.FINISHED;
				Publisher.CreateAndPerformTaskDataTrigger(recurrentTask, null, Transaction, TriggerType.ONTASK_COMPLETED, false, PublisherType.Manager, 0);
            }
		}
#endregion

        #region Advanced monitoring model

        /// <summary>
        /// Set notification data for view.
        /// </summary>
        private void SetNotificationViewDataContent()
        {
            // Each of the five notification slots shows the configured group name, or the
            // localized default when that name is empty. This is the same rule
            // BuildMailingListNames uses.
            ViewData["Customization_Notification1"] = string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name))
                ? Localization.Instance["Mail_Grouping_Group1"]
                : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name);
            ViewData["Customization_Notification2"] = string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name))
                ? Localization.Instance["Mail_Grouping_Group2"]
                : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name);
            ViewData["Customization_Notification3"] = string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name))
                ? Localization.Instance["Mail_Grouping_Group3"]
                : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name);
            ViewData["Customization_Notification4"] = string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name))
                ? Localization.Instance["Mail_Grouping_Group4"]
                : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name);
            ViewData["Customization_Notification5"] = string.IsNullOrEmpty(DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name))
                ? Localization.Instance["Mail_Grouping_Group5"]
                : DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name);
        }

        /// <summary>
        /// Builds the rule list shown to the logged user, with per-rule permission and agent
        /// counts, sorted by name.
        /// </summary>
        private List<MonitoringRulesModel> GetMonitoringRulesList()
        {   
            List<MonitoringRulesModel> ruleList = new List<MonitoringRulesModel>();
            var daoRule = daoFactory.CreateDaoMonitoringRule(Transaction);
            var daoRuleAssigned = daoFactory.CreateDaoMonitoringRuleAssigned(Transaction);

            foreach (var rule in daoRule.GetAllForView())
            {
                // The permission result drives the branches below: -1 hides the rule, 0 keeps it
                // but marks it degraded, and any other value shows it normally.
                int permission = ManagerCommon.IsGranted(LoggedUser, rule, true);

                if (permission == -1)
                    continue;

                // Reads the user languages of the current HTTP request, so this needs a live
                // request context.
                MonitoringRulesModel item = UtilsMonitoringAdvanced.CreateMonitoringRuleModelFromRule(rule, System.Web.HttpContext.Current.Request.UserLanguages);
                if(permission == 0)
                {
                    item.isDegraded = true;
                }

                // The agent count is computed for the logged user, so it can differ between users
                // for the same rule.
                item.nbOfAgents = daoRuleAssigned.CountAgents(LoggedUser, rule.Id);
                ruleList.Add(item);
            }

            // OrderBy is stable, so rules with equal names keep the order in which the DAO
            // returned them.
            ruleList = new List<MonitoringRulesModel>(ruleList.OrderBy(x => x.ruleName));
            return ruleList;
        }

        //POST : Library/GetTriggerExpression
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult GetTriggerExpression(string triggerProperty, string triggerParams, string triggerOperator, string triggerValue)
        {
            // Builds a temporary condition from the posted strings only to render it. Nothing is
            // saved.
            ConditionTriggerPoco conditionTrigger = new ConditionTriggerPoco
            {
                Property = triggerProperty,
                Params = triggerParams,
                Operator = ConditionTrigger.GetOperatorCorrespondant(triggerOperator),
                Value = triggerValue
            };

            ConditionTriggerExpression item = GetConditionTriggerExpression(conditionTrigger);
            // AllowGet is set on the JSON result even though the action only accepts POST.
            return Json(item, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Produces an expression made of localization keys and raw values, which the client turns
        /// into readable text.
        /// </summary>
        private ConditionTriggerExpression GetConditionTriggerExpression(ConditionTriggerPoco conditionTrigger)
        {
            ConditionTriggerExpression item = new ConditionTriggerExpression();
            item.PropertyLocalizationKey = UtilsMonitoringAdvanced.GetTriggerLocalizationKey(conditionTrigger.Property);

            // For event-log conditions the raw Params string is not copied.
            // SetConditionTriggerOperatorAndValue replaces it with structured parameters.
            // Whitespace-only Params leave Parameters unset.
            if (conditionTrigger.Property != "sys.log.event" && !string.IsNullOrWhiteSpace(conditionTrigger.Params))
            {
                item.Parameters = conditionTrigger.Params;
            }

            SetConditionTriggerOperatorAndValue(item, conditionTrigger);
            return item;
        }

        private void SetConditionTriggerOperatorAndValue(ConditionTriggerExpression item, ConditionTriggerPoco conditionTrigger)
        {
            // Keys for the operator words, such as "Is / Less / Than". The value stays null for
            // operators not listed, and only some properties below use it.
            string[] strOperator = null;

            switch (conditionTrigger.Operator)
            {
                case OperatorTrigger.EQUAL:
                    strOperator = new[] { "Common_Is", "Common_Equal", "Common_To" };
                    break;
                case OperatorTrigger.LESS_THAN:
                    strOperator = new[] { "Common_Is", "Common_Less", "Common_Than" };
                    break;
                case OperatorTrigger.LESS_THAN_EQUAL:
                    strOperator = new[] { "Common_Is", "Common_LessEqual", "Common_Than" };
                    break;
                case OperatorTrigger.MORE_THAN:
                    strOperator = new[] { "Common_Is", "Common_Greater", "Common_Than" };
                    break;
                case OperatorTrigger.MORE_THAN_EQUAL:
                    strOperator = new[] { "Common_Is", "Common_GreaterEqual", "Common_Than" };
                    break;
                case OperatorTrigger.DIFFERENT:
                    strOperator = new[] { "Common_Is", "Common_Different", "Common_From" };
                    break;
                case OperatorTrigger.LIKE:
                    strOperator = new[] { "Common_Like" };
                    break;
                case OperatorTrigger.NOTLIKE:
                    strOperator = new[] { "Common_NotLike" };
                    break;
            }

            // The property decides which of Operator and Value get filled. Properties not listed
            // leave both unset.
            switch (conditionTrigger.Property)
            {
                case "file.exist":
                case "sys.regexist":
                    // Existence checks ignore the chosen operator. Value must parse as a boolean,
                    // because bool.Parse throws on any other text.
                    item.Operator = new[] { bool.Parse(conditionTrigger.Value) ? "Common_Exist" : "Common_Unexist" };
                    break;
                case "sys.log.event":
                    // Without parameters, the event-log expression has no Parameters set.
                    if (string.IsNullOrWhiteSpace(conditionTrigger.Params))
                    {
                        break;
                    }

                    // Params must have at least four '|'-separated parts. For "a|b|c|d", the id
                    // and source are shown raw as a and b, while the log and level become the keys
                    // "Monitoring_cdt_event"+c and "Common_"+d.
                    string[] cdtParams = conditionTrigger.Params.Split('|');
                    ConditionTriggerExpressionEventParams eventParams = new ConditionTriggerExpressionEventParams();
                    eventParams.Add(new Tuple<string, ConditionTriggerExpressionValue>("Monitoring_cdt_eventId", new ConditionTriggerExpressionValue { Value = cdtParams[0] }));
                    eventParams.Add(new Tuple<string, ConditionTriggerExpressionValue>("Monitoring_cdt_eventSrc", new ConditionTriggerExpressionValue { Value = cdtParams[1] }));
                    eventParams.Add(new Tuple<string, ConditionTriggerExpressionValue>("Monitoring_cdt_eventLog", new ConditionTriggerExpressionValue { LocalizationKey = "Monitoring_cdt_event" + cdtParams[2] }));
                    eventParams.Add(new Tuple<string, ConditionTriggerExpressionValue>("Monitoring_cdt_eventLvl", new ConditionTriggerExpressionValue { LocalizationKey = "Common_" + cdtParams[3] }));
                    item.Parameters = eventParams;
                    break;
                case "sys.proc.exited":
                case "sys.serv.started":
                    {
                        bool resultParse;
                        // Only a value parsing to true reads as started. False, empty or
                        // unparsable text all read as not started.
                        if (bool.TryParse(conditionTrigger.Value, out resultParse) && resultParse)
                        {
                            item.Operator = new[] { "Monitoring_trigger_is" };
                            item.Value = new ConditionTriggerExpressionValue { LocalizationKey = "Monitoring_trigger_started" };
                        }
                        else
                        {
                            item.Operator = new[] { "Monitoring_trigger_not_is" };
                            item.Value = new ConditionTriggerExpressionValue { LocalizationKey = "Monitoring_trigger_notstarted" };
                        }
                    }
                    break;
                case "writefilter.enabled":
                    {
                        bool resultParse;
                        item.Operator = new[] { "Monitoring_trigger_is" };
                        // The same parsing rule applies here: anything other than a true value is
                        // shown as disabled.
                        item.Value = new ConditionTriggerExpressionValue { LocalizationKey = bool.TryParse(conditionTrigger.Value, out resultParse) && resultParse ? "Common_Enabled" : "Common_Disabled" };
                    }
                    break;
                case "sys.dev.security":
                    // The comparison operator is kept here because the value is compared against
                    // the provider health.
                    item.Operator = strOperator;
                    // Enum.Parse accepts a member name or a numeric string and throws on anything
                    // else. Parsed values outside the three cases leave Value unset.
                    var providerHealth = (WSC_SECURITY_PROVIDER_HEALTH)Enum.Parse(typeof(WSC_SECURITY_PROVIDER_HEALTH), conditionTrigger.Value);
                    switch (providerHealth)
                    {
                        case WSC_SECURITY_PROVIDER_HEALTH.Enabled:
                            item.Value = new ConditionTriggerExpressionValue { LocalizationKey = "Common_Enable" };
                            break;
                        case WSC_SECURITY_PROVIDER_HEALTH.NotMonitored:
                            item.Value = new ConditionTriggerExpressionValue { LocalizationKey = "Monitoring_trigger_sys.dev.security_NotMonitored" };
                            break;
                        case WSC_SECURITY_PROVIDER_HEALTH.Disabled:
                            item.Value = new ConditionTriggerExpressionValue { LocalizationKey = "Common_Disable" };
                            break;
                        default:
                            break;
                    }
                    break;
                case "sys.diskdrive.health":
                case "sys.gen.result":
                case "sys.partition.freespace":
                case "sys.temperature":
                case "file.size":
                case "writefilter.cachesize.current":
                case "perfcpu":
                case "perfram":
                case "sys.reg.value":
                    // These properties compare measured or raw values, so the operator words come
                    // from the table above and the value is shown as entered.
                    item.Operator = strOperator;
                    item.Value = new ConditionTriggerExpressionValue { Value = conditionTrigger.Value };
                    break;
            }
        }

        // POST : Library/GetFirstPartExpression
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public string GetFirstPartExpression(string triggerProperty)
        {
            // Delegates to UtilsMonitoringAdvanced with the property string unchanged.
            return UtilsMonitoringAdvanced.GetFirstPartExpression(triggerProperty);
        }

        // POST : Library/GetSecondPartExpression
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public string GetSecondPartExpression(string triggerProperty, string value, string operatorTrigger)
        {
            // Converts the operator text to its enum form, then calls the overload of this method
            // that takes the converted operator.
            return GetSecondPartExpression(triggerProperty, value, ConditionTrigger.GetOperatorCorrespondant(operatorTrigger));
        }
        #endregion Monitoring
        #endregion
    }
}
