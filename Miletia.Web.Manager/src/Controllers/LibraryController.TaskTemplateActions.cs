/*
 * Implements the task-template actions of the library controller: changing a template's group
 * scope, loading a template into the web session, soft-deleting it, following and unfollowing it,
 * and saving the session's working task over its source template or as a new template. The working
 * task lives in DataSession.CurrentTaskWeb, next to the TemplateChanged and TemplateLocked flags,
 * and most actions here read or reset that shared state. Both save paths copy the session task's
 * commands into a template, run the automatic-policy engine on a created or changed trigger, link
 * file-based commands to their library files, rebuild the session task from the stored template
 * and refresh the async engine's template list. SaveTaskTemplate therefore needs a template to
 * have been loaded first. The file also serves the e-mail custom fields for a monitoring rule or a
 * group scope, and validates or reads CRON scheduling configurations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using NHibernate;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Manager;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.SchedulingEngine;
using Miletia.SchedulingEngine.Configuration;
using Miletia.Web.Manager.Models.Library;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Provides methods used by the 'LibraryContainer' to perform template tasks.
    /// </summary>
    public partial class LibraryController : WebController
    {
        #region Action - PostOnly

        /// <summary>
        /// Modifies the visibility scope of the specified task.
        /// </summary>
        /// <param name="id">The ID of the task.</param>
        /// <param name="scope">The visibility scope.</param>
        /// <exception cref="ArgumentNullException">scope is null or empty.</exception>
        /// <exception cref="LocalizedException">Scope data is invalid or user cannot manage target scope.</exception>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_all")]
        public void UpdateScope(int id, string scope)
        {
            // Rejects a null or blank scope before parsing. Scope is a JSON array of group IDs,
            // such as "[3,7]".
            if (string.IsNullOrWhiteSpace(scope)) {
                throw new ArgumentNullException("scope");
            }
            int[] categoryIds = JsonConvert.DeserializeObject<int[]>(scope);
            // An empty array "[]" is refused, so this action never leaves a template with an empty
            // scope.
            if (categoryIds.Length == 0) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_ScopeEmpty");
            }
            TemplatePoco template = _daoTemplate.Get(id);
            if (template == null) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
            }
            // The user may edit only if they have full group rights or are super admin, or if they
            // are granted every group the template already has and that granted set is not the
            // "all groups" set. Example: the template has groups A and B and the user is granted
            // only A; the Except yields B, so Any is true and the edit is refused.
            IList<GroupManual> initialTargetGroups = template.GroupsGranted;
            IList<GroupManual> grantedTargetGroups = initialTargetGroups.GetGrantedGroups(this.LoggedUser);
            bool hasAllRights = LoggedUser.hasAllGroupRights() || LoggedUser.IsSuperAdmin();
            bool hasAllTargetsManagementRights = !grantedTargetGroups.IsAllGroups() && !(initialTargetGroups.Except(grantedTargetGroups)).Any();
            if (!hasAllRights && !hasAllTargetsManagementRights) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_UserNotAllowedEditTaskTemplateScope", template.Name);
            }
            IList<GroupManual> groups = _daoGroupManual.GetGroups(categoryIds);
            // Choosing the root group does not store the root itself. The template gets a copy
            // (ToList) of the logged user's own granted groups.
            if (groups.Any(x => x.Name == GroupManual.ROOT_GROUP))
            {
                template.GroupsGranted = LoggedUser.GroupsGranted.ToList();
            }
            else
            {
                // Without full rights, the user may assign only groups they are granted
                // themselves, and never a set that counts as all groups.
                if (!hasAllRights && (groups.IsAllGroups() || groups.Except(groups.GetGrantedGroups(this.LoggedUser)).Any())) {
                    throw new LocalizedException("TaskTemplatesLibrary_Error_UserNotAllowedEditTaskTemplateScope", template.Name);
                }
                template.GroupsGranted = groups;
            }
            _daoTemplate.Update(template);
        }

        /// <summary>
        /// Loads the specified task template.
        /// </summary>
        /// <param name="id">The ID of the template.</param>
        /// <exception cref="LocalizedException">Target template cannot be found.</exception>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_load,template_right_all")]
        public void LoadTaskTemplate(int id)
        {
            TemplatePoco template = _daoTemplate.Get(id);
            // A missing template and one the user is not granted (IsGranted below zero) raise the
            // same "not found" error.
            if (template == null || LoggedUser.IsGranted(template.GroupsGranted, true) < 0) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
            }
            // Forces NHibernate to load the lazy command collection before the session task is
            // built from it.
            NHibernateUtil.Initialize(template.Commands);
            DataSession.CurrentTaskWeb = template.GetTaskFromTemplate();
            DataSession.TemplateChanged = false;
            // A template used by any monitoring rule is flagged as locked in the session.
            DataSession.TemplateLocked = template.NbMonitoringRules > 0;
        }

        /// <summary>
        /// Deletes the specified task template.
        /// </summary>
        /// <param name="id">The ID of the task template.</param>
        /// <exception cref="LocalizedException">Target template cannot be found.</exception>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_all")]
        public void DeleteTaskTemplate(int id)
        {
            // The rights check matches UpdateScope, but it raises the delete-specific error
            // message.
            TemplatePoco template = _daoTemplate.Get(id);
            if (template == null) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
            }
            IList<GroupManual> initialTargetGroups = template.GroupsGranted;
            IList<GroupManual> grantedTargetGroups = initialTargetGroups.GetGrantedGroups(this.LoggedUser);
            bool hasAllRights = LoggedUser.hasAllGroupRights() || LoggedUser.IsSuperAdmin();
            bool hasAllTargetsManagementRights = !grantedTargetGroups.IsAllGroups() && !(initialTargetGroups.Except(grantedTargetGroups)).Any();
            if (!hasAllRights && !hasAllTargetsManagementRights) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_UserNotAllowedDeleteTaskTemplate", template.Name);
            }
            // Deletion happens only when no monitoring rule or automatic policy uses the template.
            // Otherwise the method returns without a change and without an error.
            if (template.NbMonitoringRules == 0 && template.NbAutomaticPolicy == 0)
            {
                TaskPoco task = DataSession.CurrentTaskWeb;
                // If the session's working task came from this template, it is dropped so it no
                // longer points at a removed template.
                if (task != null && task.TemplateSource != null && task.TemplateSource.Id == template.Id) {
                    DataSession.TemplateChanged = false;
                    DataSession.CurrentTaskWeb = null;
                }
                // Every user following the template loses it from their favorites before the
                // template is marked removed.
                ICollection<UserPoco> allUsersWithFavorites = _daoUser.GetAllWithFavorite(template);
                foreach (UserPoco user in allUsersWithFavorites) {
                    user.FavoritesTemplates.Remove(template);
                }
                // The row is kept: scope and category are cleared and Removed is set. A new
                // template can then reuse the name, because SaveTaskTemplateAs looks up only
                // non-removed templates.
                template.GroupsGranted = null;
                template.Category = null;
                template.Removed = true;
                _daoTemplate.Update(template);
                _asyncEngine.RefreshTemplatesList();
            }
        }

        /// <summary>
        /// Follows the specified task template.
        /// </summary>
        /// <param name="id">The ID of the template.</param>
        /// <returns>A JSON message containing the new task template information.</returns>
        /// <exception cref="LocalizedException">Target template cannot be found.</exception>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_load,template_right_all")]
        public JsonResult MarkTaskTemplate(int id)
        {
            // Access works as in LoadTaskTemplate, so only templates granted to the user can be
            // followed.
            TemplatePoco template = _daoTemplate.Get(id);
            if (template == null || LoggedUser.IsGranted(template.GroupsGranted, true) < 0) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
            }
            // The template is added only when absent, and the user is persisted only when the
            // favorites actually change.
            if (!LoggedUser.FavoritesTemplates.Contains(template)) {
                LoggedUser.FavoritesTemplates.Add(template);
                _daoUser.Update(LoggedUser);
            }
            // The response is the UI model built by CreateTaskTemplateForUI, so the client can
            // refresh that template's entry.
            TaskTemplate mappedTemplate = CreateTaskTemplateForUI(template, false, false, false, false);
            return Json(mappedTemplate, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Unfollows the specified task template.
        /// </summary>
        /// <param name="id">The ID of the template.</param>
        /// <returns>A JSON message containing the new task template information.</returns>
        /// <exception cref="LocalizedException">Target template cannot be found.</exception>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_load,template_right_all")]
        public JsonResult UnmarkTaskTemplate(int id)
        {
            TemplatePoco template = _daoTemplate.Get(id);
            // Only existence is checked here, so a template can be unfollowed even when it is no
            // longer granted to the user.
            if (template == null) {
                throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
            }
            if (LoggedUser.FavoritesTemplates.Contains(template)) {
                LoggedUser.FavoritesTemplates.Remove(template);
                _daoUser.Update(LoggedUser);
            }
            TaskTemplate mappedTemplate = CreateTaskTemplateForUI(template, false, false, false, false);
            return Json(mappedTemplate, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Action - HttpGet

        /// <summary>
        /// Unloads the current task template.
        /// </summary>
        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "multiView_right")]
        public void UnloadTemplate()
        {
            // Clears the session's working task and its changed flag; nothing is persisted.
            DataSession.TemplateChanged = false;
            DataSession.CurrentTaskWeb = null;
        }

        /// <summary>
        /// Saves the current task template.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_all")]
        public void SaveTaskTemplate()
        {
            // The template to overwrite is found through the session task's TemplateSource, so a
            // template must have been loaded into the session first.
            TemplatePoco template = _daoTemplate.Get(DataSession.CurrentTaskWeb.TemplateSource.Id);
            // Groups are loaded before cloning so that the snapshot carries the scope as well.
            NHibernateUtil.Initialize(template.GroupsGranted);
            // Snapshot taken before LoadCommands replaces the commands; it becomes OldTemplate in
            // the trigger data.
            TemplatePoco oldTemplate = template.Clone();
            // Copies the session task's commands into the persistent template.
            ManagerCommon.LoadCommands(DataSession.CurrentTaskWeb, template);
            var templateChangedTriggerData = new TemplateChangedTriggerData {
                OldTemplate = oldTemplate,
                Template = template.Clone()
            };
            // The automatic-policy engine evaluates the change inside the current transaction. Any
            // commands it returns are published in that same transaction.
            CommandPoco[] commandsToLaunch = AutomaticPoliciesEngine.PerformTriggerData(Transaction, templateChangedTriggerData, -1);
            if (commandsToLaunch != null) {
                Publisher.PublishPoliciesCommands(Transaction, commandsToLaunch);
            }
            // The template is stored, then its file-based commands are attached to their library
            // files.
            _daoTemplate.Update(template);
            CheckCommands(template);
            // The session task is rebuilt from the saved template and marked unchanged, so it
            // matches what is stored.
            DataSession.CurrentTaskWeb = template.GetTaskFromTemplate();
            DataSession.TemplateChanged = false;
            _asyncEngine.RefreshTemplatesList();
        }

        #endregion
        
        #region Action - PostOnly

        /// <summary>
        /// Saves the current task as a new task template.
        /// </summary>
        /// <param name="name">The name of the task template.</param>
        /// <param name="category">The ID of the category of the task template (0 for no category).</param>
        /// <param name="description">The description of the task template.</param>
        /// <param name="scope">The visibility scope of the task template.</param>
        /// <exception cref="LocalizedException">Task template name and category mismatch.</exception>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_all")]
        public void SaveTaskTemplateAs(string name, int category, string description, string scope)
        {
            // A category of 0 means no category, so the name check then runs against uncategorized
            // templates.
            CategoryPoco cat = (category == 0) ? null : _daoCategory.Get(category);
            // Names are unique per category among non-removed templates. Saving "Backup" into
            // category 5 fails if a non-removed "Backup" already exists there.
            TemplatePoco template = _daoTemplate.GetByNameAndCategoryNotRemoved(name, cat);
            if (template != null) {
                String categoryName = (cat != null) ? cat.Name : Miletia.Common.Utils.Localization.Instance["TaskTemplatesLibrary_NoCategory"];
                throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateAlreadyInTargetCategory", template.Name, categoryName);
            }
            // DateScheduled starts at DateTime.MinValue and the creation date is stored in UTC.
            template = new TemplatePoco {
                DateScheduled = DateTime.MinValue,
                DateCreated = DateTime.UtcNow,
                Name = name,
                Category = cat,
                Description = description,
            };
            NHibernateUtil.Initialize(template.GroupsGranted);
            // Applies the JSON scope string to the new template's granted groups.
            UpdateGrantablePocoWithNewGroupsGranted(template, scope);
            ManagerCommon.LoadCommands(DataSession.CurrentTaskWeb, template);
            // The template is saved before its clone is placed into the creation trigger data.
            _daoTemplate.Save(template);

            // The trigger type is TemplateCreatedTriggerData here, unlike the changed trigger used
            // when overwriting a template.
            var templateChangedTriggerData = new TemplateCreatedTriggerData {
                Template = template.Clone()
            };
            CommandPoco[] commandsToLaunch = AutomaticPoliciesEngine.PerformTriggerData(Transaction, templateChangedTriggerData, -1);
            if (commandsToLaunch != null) {
                Publisher.PublishPoliciesCommands(Transaction, commandsToLaunch);
            }
            // From here on the steps match SaveTaskTemplate: link files, reload the session task,
            // clear the changed flag, refresh the list.
            CheckCommands(template);
            DataSession.CurrentTaskWeb = template.GetTaskFromTemplate();
            DataSession.TemplateChanged = false;
            _asyncEngine.RefreshTemplatesList();
        }

        #endregion

        #region Action - Stuffs

        /// <summary>
        /// Links each command that refers to a library file to that file's record, so the file
        /// knows which commands use it. A model that implements IModelTransfer is checked first, so
        /// such a command never reaches the FTP branch.
        /// </summary>
        private void CheckCommands(TaskPoco template)
        {
            foreach (CommandPoco command in template.Commands)
            {
                if (command.BinaryCommand.Model is Miletia.Common.Models.IModelTransfer)
                {
                    var transfer = (command.BinaryCommand.Model as Miletia.Common.Models.IModelTransfer);
                    // For transfer models, RessourceId is the library file ID. A file that is not
                    // found is skipped.
                    FileBasePoco file = _daoFileBase.Get(transfer.RessourceId);
                    if (file != null)
                    {
                        file.Commands.Add(command);
                        _daoFileBase.SaveOrUpdate(file);
                    }
                }
                else if (command.BinaryCommand is ConfigurationFtpUpdateCommand)
                {
                    var transfer = (command.BinaryCommand.Model as FtpUpdateModel);
                    // Only FTP update models marked DoByLibrary refer to a library file.
                    if (transfer != null && transfer.DoByLibrary)
                    {
                        // The file ID is taken from a path of the form "download/<id>". For
                        // example, "download/42" gives 42.
                        int fileId = int.Parse(transfer.FullPath.Replace("download/", ""));
                        // IDs of zero or below are not looked up.
                        if (fileId > 0)
                        {
                            FileBasePoco file = _daoFileBase.Get(fileId);
                            if (file != null)
                            {
                                file.Commands.Add(command);
                                _daoFileBase.Save(file);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Action - Favorites and custom fields

        /// <summary>
        /// Returns a JSON message containing the followed task templates.
        /// </summary>
        /// <returns>A JSON message containing the followed task templates.</returns>
        [HttpPost, ValidateAntiForgeryToken, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "multiView_right")]
        public JsonResult GetMarkedTaskTemplates()
        {
            ICollection<TemplatePoco> templates = GetTemplates(-1, true);
            IList<TaskTemplate> mappedTemplates = new List<TaskTemplate>();
            foreach (TemplatePoco template in templates) {
                // Only templates still granted to the user are returned, so followed templates
                // whose scope no longer includes the user are left out.
                int groupIndex = LoggedUser.IsGranted(template.GroupsGranted, true);
                if (groupIndex >= 0) {
                    TaskTemplate mappedTemplate = CreateTaskTemplateForUI(template, false, false, false, false);
                    mappedTemplates.Add(mappedTemplate);
                }
            }
            return Json(mappedTemplates, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets a list of custom field -in JSON- that can be used for advanced HTML e-mail templates.
        /// </summary>
        /// <param name="ruleId">The ID of the monitoring rule.</param>
        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetEmailCustomFieldsForMonitoringRule(int ruleId)
        {
            // Rule IDs must be positive.
            if (ruleId <= 0) {
                throw new ArgumentOutOfRangeException("ruleId", "Rule ID must be greater than zero.");
            }
            var daoMonitoringRule = (DaoMonitoringRule)daoFactory.CreateDaoMonitoringRule(Transaction);
            MonitoringRulePoco rule = daoMonitoringRule.Get(ruleId);
            if (rule == null) {
                // A missing rule raises NHibernate's ObjectNotFoundException with the rule ID and
                // type.
                throw new NHibernate.ObjectNotFoundException(ruleId, typeof(MonitoringRulePoco));
            }
            DaoGroupManual daoGroup = daoFactory.CreateDaoGroupManual(Transaction);
            GroupManual root = daoGroup.GetRootGroup();
            // A rule scoped to the root group yields a null scope, which means no group
            // restriction. Otherwise the rule's own scope IDs are used.
            int[] scope = (rule.GroupsGranted.Contains(root) ? null : rule.GetScope());
            return GetEmailCustomFields(scope);
        }

        /// <summary>
        /// Gets a list of custom field -in JSON- that can be used for advanced HTML e-mail templates.
        /// </summary>
        /// <param name="scope">The scope of the resultset</param>
        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "monitoring_right_manage,monitoring_right_view")]
        public JsonResult GetEmailCustomFields(string scope = null)
        {
            // A blank or absent scope means unrestricted; otherwise scope is a JSON array of group
            // IDs such as "[2,9]".
            var categoryIds = (String.IsNullOrWhiteSpace(scope)) ? null : JsonConvert.DeserializeObject<int[]>(scope);
            if (categoryIds == null) {
                return GetEmailCustomFields((int[])null);
            }
            var daoGroup = daoFactory.CreateDaoGroupManual(Transaction);
            GroupManual rootGroup = daoGroup.GetRootGroup();
            // If the root group's ID appears anywhere in the list, the whole list becomes
            // unrestricted (null).
            if (categoryIds.Any(x => x == rootGroup.Id)) {
                categoryIds = null;
            }
            return GetEmailCustomFields(categoryIds);
        }

        private JsonResult GetEmailCustomFields(int[] scope)
        {
            // Null and empty differ: null asks for all fields the user can see, while an empty
            // scope returns an empty JSON array without querying.
            if ((scope != null) && scope.Length == 0) {
                return Json(Array.Empty<object>(), JsonRequestBehavior.AllowGet);
            }
            var daoCustomField = daoFactory.CreateDaoCustomField(Transaction);
            IList<CustomFieldPoco> customFields = daoCustomField.GetAllEmailCustomFields(LoggedUser, scope);
            // Only ID and name pairs are sent, as anonymous objects.
            IEnumerable<object> tuples = customFields.Select(x => new { x.Id, x.CustomFieldName });
            return Json(tuples, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region CRON utils

        /// <summary>
        /// Determines if the specified CRON expression is valid.
        /// </summary>
        /// <param name="cronExpression">The expression to evaluate.</param>
        /// <returns>true if valid, otherwise a localized error message.</returns>
        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
        public JsonResult CheckCronExpression(string cronExpression)
        {
            // The result is either the JSON value true or the localized error text. The
            // validator's out value is discarded.
            if (CronConfiguration.IsValidExpression(cronExpression, out _)) {
                return new JsonNetResult(true);
            }
            return new JsonNetResult(Miletia.Common.Utils.Localization.Instance["FormValidation_ErrorMessage_InvalidCronExpression"]);
        }

        /// <summary>
        /// Gets the scheduled tasks CRON configuration of the specified unique identifier.
        /// </summary>
        /// <param name="taskId">The task's unique identifier.</param>
        /// <returns>A JSON message containing the scheduled task information.</returns>
        /// <exception cref="LocalizedException">The unique identifier is invalid.</exception>
        [HttpGet, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*"), Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
        public JsonResult GetScheduledCronConfiguration(Guid taskId)
        {
            // An empty GUID is rejected before any database access.
            if (taskId == Guid.Empty) {
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }
            // The transaction is set read-only because this action only reads.
            Transaction.IsReadOnly = true;
            IDaoSchedulingConfiguration daoConfiguration = daoFactory.CreateDaoSchedulingConfiguration(Transaction);
            SchedulingConfiguration configuration = daoConfiguration.Get(taskId);
            // A configuration that is missing or is not a CRON configuration gives the same error
            // as an empty ID.
            var cronConfiguration = configuration as SchedulingCronConfiguration;
            if (cronConfiguration == null) {
                throw new LocalizedException("ScheduledTaskEditionInvalidTaskInformation");
            }
            var daoScheduled = (DaoScheduledTask)daoFactory.CreateDaoScheduledTask(Transaction);
            // The scheduled task entity is fetched through the configuration's EntityId, only to
            // compute the task's display name.
            ScheduledTaskPoco scheduled = daoScheduled.Get(cronConfiguration.EntityId);
            var result = new ScheduledTaskInfo {
                Enabled = cronConfiguration.Enabled,
                CronExpression = CronConfiguration.GetShortExpression(cronConfiguration.CronExpression),
                Scope = cronConfiguration.GroupsGranted.Select(x => x.Id).ToArray(),
                TaskId = cronConfiguration.Identifier,
                TaskName = scheduled.GetTaskScheduledName(configuration),
                TemplateId = cronConfiguration.Template?.Id,
                Validity = cronConfiguration.Timeout,
                ValidityUnit = cronConfiguration.TimeoutUnit,
                StartDate = cronConfiguration.StartDate,
                StopDate = cronConfiguration.EndDate,
                Timezone = (!String.IsNullOrWhiteSpace(cronConfiguration.Timezone) ? cronConfiguration.Timezone : null)
            };
            return new JsonNetResult(result);
        }

        #endregion
    }
}
