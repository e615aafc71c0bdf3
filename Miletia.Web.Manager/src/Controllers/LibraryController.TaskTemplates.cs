/*
 * Serves the task template library: it renames and deletes template categories, lists templates
 * for search and display, returns one template in detail, and edits a template's name, category
 * and description. Template lists come from GetTemplates, which loads one template or all of them
 * with statistics and passes them through the DAO filter for the logged user. Each template shown
 * is turned into a UI model by CreateTaskTemplateForUI, which first resolves the last publisher's
 * display text through GetLastPublisherText. Editing checks group visibility and name uniqueness,
 * saves, then passes old and new copies to the automatic policies engine and publishes any
 * commands it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using NHibernate;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.SchedulingEngine;
using Miletia.Web.Manager.Models;
using Miletia.Web.Manager.Models.Library;

namespace Miletia.Web.Manager.Controllers {
	public partial class LibraryController : WebController {

		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_all")]
		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		public void RenameCategory(int id, string name) {
			// A name of only whitespace is rejected the same way as a null one, with
			// ArgumentNullException.
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException("name");

			var category = _daoCategory.Get(id);

			if (category == null) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_CategoryIdNotFound", id);
			}
			
			// Names must be unique across all categories. Any category found under the new name,
			// this one included, makes the rename fail.
			if (_daoCategory.Get(name) != null) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_CategoryExisting", name);
			}

			category.Name = name;
			_daoCategory.Save(category);
		}


		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_all")]
		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		public void DeleteCategory(int id, int target) {
			var category = _daoCategory.Get(id);
			if (category == null) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_CategoryIdNotFound", id);
			}

			// Moving the templates into the category being deleted would leave them pointing at a
			// removed row.
			if (target == id) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_BadTargetCategory", category.Name);
			}


			IList<TemplatePoco> templates = _daoTemplate.GetAllWithCategory(category);
			if (templates.Any()) {
				CategoryPoco targetCategory = null;
				// A target of 0 means the templates are left with no category. The target is only
				// looked up when there are templates to move, so with an empty category an unknown
				// target is ignored.
				if (target != 0) {
					targetCategory = _daoCategory.Get(target);
					if (targetCategory == null) {
						throw new LocalizedException("TaskTemplatesLibrary_Error_TargetCategoryIdNotFound", target);
					}
				}

				foreach (TemplatePoco template in templates) {
					template.Category = targetCategory;
					_daoTemplate.Update(template);
				}
			}

			// Templates have already been reassigned at this point. A false result from Delete is
			// turned into a localized error naming the category.
			if (_daoCategory.Delete(category) == false) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_CategoryDeletion", category.Name);
			}
		}

		private ICollection<TemplatePoco> GetTemplates(int id = -1, bool markedOnly = false) {
			Transaction.DefaultReadOnly = true;
			// The default id of -1 selects every template, loaded with statistics. Any other id
			// yields a one-element array. The cast gives both branches of the conditional a common
			// type.
			ICollection<TemplatePoco> templates = id != -1 ? (IList<TemplatePoco>) new TemplatePoco[] {_daoTemplate.Get(id)} : _daoTemplate.GetWithStatistics();
			return _daoTemplate.Filter(templates, LoggedUser, markedOnly);
		}

		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
		public JsonResult GetTaskTemplatesSearchList() {
			ICollection<TemplatePoco> templates = GetTemplates();
			IList<SearchItem> list = new List<SearchItem>();
			// Ordering by category name groups the search results by category. Templates with no
			// category have a null key, and the default string comparer sorts null first, so they
			// come first under the localized no-category label.
			foreach (TemplatePoco taskTemplate in templates.OrderBy(x => (x.Category != null ? x.Category.Name : null))) {
				list.Add(new SearchItem() {
					id = taskTemplate.Id,
					label = taskTemplate.Name,
					value = taskTemplate.Name,
					group = taskTemplate.Category != null ? taskTemplate.Category.Name : Localization.Instance["TaskTemplatesLibrary_NoCategory"]
				});
			}
			return Json(list, JsonRequestBehavior.AllowGet);
		}


		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "resources_right")]
		public JsonResult GetCustomFieldTypes() {
			IList<object> fieldList = new List<object>();
			// Each enum value (once, whatever names it has) is sent with its integer value as a
			// string, for the client to send back as the field type.
			foreach (CustomFieldType fieldType in Enum.GetValues(typeof(CustomFieldType)).Cast<CustomFieldType>().Distinct()) {
				string typeText = CustomFieldsControllerUtils.GetCustomFieldTypeText(fieldType);
				// ReSharper disable once UseObjectOrCollectionInitializer
				fieldList.Add(new {
					fieldName = typeText,
					fieldValue = ((int) fieldType).ToString()
				});
			}
			return Json(fieldList, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Returns display text for whoever last published the template, or null for recurrent
		/// configuration tasks and for types not listed. When the referenced policy, rule,
		/// recurrent task or user no longer exists, LastPublisherId on the passed template is set
		/// to 0, so the UI model built afterwards carries 0.
		/// </summary>
		private string GetLastPublisherText(TemplatePoco taskTemplate) {
			string lastPublisherText = null;
			switch (taskTemplate.LastPublisherType) {
				case PublisherType.AUTOMATIC_POLICY:
					RecipePoco automaticPolicy = _daoRecipe.Get(taskTemplate.LastPublisherId);
					if (automaticPolicy != null) {
						// For a policy, the text is the localized trigger name, not the policy's
						// own name.
						var triggerType = (TriggerType) automaticPolicy.TriggerSetting.TypeTrigActSetting;
						lastPublisherText = Localization.Instance["AutoPolicies_Trigger_" + triggerType.StoredName()];
					} else {
						taskTemplate.LastPublisherId = 0;
					}
					break;
				case PublisherType.MONITORING_RULE:
					MonitoringRulePoco monitoringRule = _daoMonitoringRule.Get(taskTemplate.LastPublisherId);
					if (monitoringRule != null) {
						lastPublisherText = monitoringRule.Name;
					} else {
						taskTemplate.LastPublisherId = 0;
					}
					break;
				case PublisherType.CONFIGURATION_TASK_RECURRENT:
					if (_daoConfigurationTaskRecurrent.Get(taskTemplate.LastPublisherId) == null) {
						taskTemplate.LastPublisherId = 0;
					}
					break;
				case PublisherType.USER:
					UserPoco userPoco = _daoUser.Get(taskTemplate.LastPublisherId);
					if (userPoco != null) {
						lastPublisherText = $"{userPoco.Firstname} {userPoco.Lastname}";
					} else {
						taskTemplate.LastPublisherId = 0;
					}
					break;
			}
			return lastPublisherText;
		}

		// ReSharper disable once MethodTooLong
		private TaskTemplate CreateTaskTemplateForUI(TemplatePoco taskTemplate, bool commands = false, bool monitoringRules = false, bool automaticPolicies = false, bool scope = false) {
			// Must run before the model is built, because it may reset LastPublisherId, which is
			// copied below. In that model, ScopeFullAccess is true for users with all-group rights
			// or super admins. For anyone else it is true only when their visible groups are not
			// the all-groups case and every group granted to the template is visible to them.
			var lastPublisherText = GetLastPublisherText(taskTemplate);

			// Without a category the model still gets a Category object, left with its default
			// values rather than null.
			var category = new Category();
			if (taskTemplate.Category != null) {
				category.Id = taskTemplate.Category.Id;
				category.Name = taskTemplate.Category.Name;
			}

			/*
				Un template peut etre actif dans plusieurs groupes.
				On vérifie si un groupe ou plus dans template.GroupsGranted ne sont pas visibles par l'utilisateur.
			*/
			IList<GroupManual> grantedGroup = ManagerCommon.GetGrantedGroups(taskTemplate.GroupsGranted, LoggedUser);
            

			// ReSharper disable once UseObjectOrCollectionInitializer
			TaskTemplate result = new TaskTemplate {
				Id = taskTemplate.Id,
				Name = taskTemplate.Name,
				Category = category,
				Description = taskTemplate.Description,
				CreationDate = DateTime.SpecifyKind(taskTemplate.DateCreated, DateTimeKind.Utc),
				LastPublicationDate = taskTemplate.LastPublicationDate == DateTime.MinValue ? (DateTime?) null : DateTime.SpecifyKind(taskTemplate.LastPublicationDate, DateTimeKind.Utc),
				LastPublisherId = taskTemplate.LastPublisherId,
				LastPublisherType = taskTemplate.LastPublisherType,
				LastPublisher = lastPublisherText,
				NbCommands = taskTemplate.Commands.Count,
				NbMonitoringRules = taskTemplate.NbMonitoringRules,
				NbAutomaticPolicies = taskTemplate.NbAutomaticPolicy,
				IsFavorite = LoggedUser.FavoritesTemplates.Contains(taskTemplate),
				ScopeFullAccess = (ManagerCommon.hasAllGroupRights(LoggedUser) || ManagerCommon.IsSuperAdmin(LoggedUser))  ? true : !ManagerCommon.IsAllGroups(grantedGroup) && !taskTemplate.GroupsGranted.Except(grantedGroup).Any()

			};

			if (commands) {
				// Uses the command's name, or the localized name of its binary command type when
				// it has none.
				result.Commands = taskTemplate.Commands.Select(x => {
					return x.BinaryCommand.CommandName ?? Localization.Instance[x.BinaryCommand.GetType().Name];
				}).ToArray();
			}

			if (monitoringRules) {
				IList<MonitoringRulePoco> monitoringRulesPoco = _daoMonitoringRule.GetAllFromTemplate(taskTemplate);
				result.MonitoringRules = monitoringRulesPoco.Select(x => {
					return new MonitoringRule {
						Id = x.Id,
						Name = x.Name
					};
				}).ToArray();
			}

			if (automaticPolicies) {
				// Each action's settings are stored serialized, so the template is matched here in C#,
				// not in the query.
				IList<RecipePoco> recipes = _daoRecipe.GetAllWithTemplate();
				// A policy is kept if at least one of its actions executes this template, compared
				// by template id.
				result.AutomaticPolicies = recipes.Where(recipe => {
					return recipe.ActionsSetting.Count(act => {
						       return act.Settings is ExecuteTemplateAction && ((ExecuteTemplateAction) act.Settings).TemplateId == taskTemplate.Id;
					       }) > 0;
				}).Select(x => {
					// The policy's own name is shown when set; otherwise the localized trigger
					// label used by GetLastPublisherText stands in.
					var triggerType = (TriggerType) x.TriggerSetting.TypeTrigActSetting;
					return new AutomaticPolicy {
						Id = x.Id,
						Type = triggerType,
						Name = x.Name != null ? x.Name : Localization.Instance["AutoPolicies_Trigger_" + triggerType.StoredName()]
					};
				}).ToArray();
			}

			if (scope) {
				// SequenceEqual depends on order. If the template's visible groups match the
				// user's granted groups in the same order, the scope is reported as just the root
				// group id. Otherwise it is the ids of the visible groups.
				if (LoggedUser.GroupsGranted.SequenceEqual(grantedGroup)) {
					GroupManual root = _daoGroupManual.GetRootGroup();
					result.ApplicationScope = new[] {root.Id};
				} else {
					result.ApplicationScope = grantedGroup.Select(x => x.Id).ToArray();
				}
			}
			return result;
		}

		[HttpGet, Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		public JsonResult GetAvailableTaskTemplates() {
			Transaction.DefaultReadOnly = true;
			// Only id and name are sent, serialized without indentation.
			return new JsonNetResult(_daoTemplate.GetAllNotRemoved(LoggedUser).Select(x => new {
				id = x.Id,
				name = x.Name
			}).ToList(), Newtonsoft.Json.Formatting.None);
		}


		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_load,template_right_all,resources_right,taskList_settings,recurrent_task_config")]
		public JsonResult GetTaskTemplates(int id = -1) {
			ICollection<TemplatePoco> taskTemplates = GetTemplates(id);
			var taskTemplateUi    = new List<TaskTemplate>();
			foreach (TemplatePoco taskTemplate in taskTemplates) {
				// Templates are kept when IsGranted returns 0 or more. GetTaskTemplate uses the
				// same threshold.
				if (ManagerCommon.IsGranted(LoggedUser, taskTemplate.GroupsGranted, true) >= 0) {
					TaskTemplate uiTemplate = CreateTaskTemplateForUI(taskTemplate);
					taskTemplateUi.Add(uiTemplate);
				}
			}
			// Sorting uses the comparison defined by TaskTemplate itself.
			taskTemplateUi.Sort();
			return Json(taskTemplateUi, JsonRequestBehavior.AllowGet);
		}

		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_load,template_right_all")]
		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		public JsonResult GetTaskTemplate(int id, bool commands = false, bool monitoringRules = false, bool automaticPolicies = false, bool scope = false) {
			Transaction.IsReadOnly = true;
			TemplatePoco taskTemplate = _daoTemplate.Get(id);
			// A missing template and one the user may not see raise the same error, so the caller
			// cannot tell the two apart.
			if (taskTemplate == null || ManagerCommon.IsGranted(LoggedUser, taskTemplate.GroupsGranted, true) < 0) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
			}
			TaskTemplate taskTemplateUi = CreateTaskTemplateForUI(taskTemplate, commands, monitoringRules, automaticPolicies, scope);
			return Json(taskTemplateUi, JsonRequestBehavior.AllowGet);
		}

		[OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
		[HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "template_right_all")]
		public JsonResult EditTaskTemplate(int id, string name, int category, string description) {
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException("name");

			TemplatePoco taskTemplate = _daoTemplate.Get(id);
			if (taskTemplate == null) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateIdNotFound", id);
			}

			/*
				Un template peut etre actif dans plusieurs groupes.
				On vérifie si un groupe ou plus dans template.GroupsGranted ne sont pas visibles par l'utilisateur.
			*/
			IList<GroupManual> grantedGroup = ManagerCommon.GetGrantedGroups(taskTemplate.GroupsGranted, LoggedUser);
			// Users with all-group rights and super admins may always edit. Others are refused
			// when their visible groups are the all-groups case, or when any group granted to the
			// template is hidden from them. This is the opposite of the ScopeFullAccess rule.
			if (ManagerCommon.hasAllGroupRights(LoggedUser) == false && ManagerCommon.IsSuperAdmin(LoggedUser) == false && (ManagerCommon.IsAllGroups(grantedGroup) || taskTemplate.GroupsGranted.Except(grantedGroup).Any())) {
				throw new LocalizedException("TaskTemplatesLibrary_Error_UserNotAllowedEditTaskTemplate", taskTemplate.Name);
			}

			// Le nom doit être unique par rapport à la catégorie de la template.
			CategoryPoco targetCategory = category == 0 ? null : _daoCategory.Get(category);
			// Names are unique within a category among templates not removed. A match on this same
			// template is allowed, so keeping the current name in the current category passes.
			TemplatePoco template = _daoTemplate.GetByNameAndCategoryNotRemoved(name, targetCategory);
			if (template != null && template.Id != taskTemplate.Id) {
				string categoryName = targetCategory != null ? targetCategory.Name : Localization.Instance["TaskTemplatesLibrary_NoCategory"];
				throw new LocalizedException("TaskTemplatesLibrary_Error_TaskTemplateAlreadyInTargetCategory", template.Name, categoryName);
			}

			// The copy is taken before any field changes, so the trigger data can compare old and
			// new values.
			TemplatePoco previousTemplate = taskTemplate.Clone();
			taskTemplate.Name = name;
			taskTemplate.Description = string.IsNullOrWhiteSpace(description) ? null : description;
			taskTemplate.Category = category == 0 ? null : _daoCategory.Get(category);
			_daoTemplate.Update(taskTemplate);

			// The new state is cloned too, so the engine receives a snapshot separate from the
			// entity just updated.
			var triggerData = new TemplateChangedTriggerData {
				OldTemplate = previousTemplate,
				Template = taskTemplate.Clone()
			};
			CommandPoco[] policiesCommands = AutomaticPoliciesEngine.PerformTriggerData(Transaction, triggerData);
			// The engine may return null; commands are published within the same transaction only
			// when it does not.
			if (policiesCommands != null) {
				Publisher.PublishPoliciesCommands(Transaction, policiesCommands);
			}

			// The response is rebuilt without the optional lists, so commands, rules, policies and
			// scope are left unset.
			TaskTemplate taskTemplateUi = CreateTaskTemplateForUI(taskTemplate);
			return Json(taskTemplateUi, JsonRequestBehavior.AllowGet);
		}
	}
}
