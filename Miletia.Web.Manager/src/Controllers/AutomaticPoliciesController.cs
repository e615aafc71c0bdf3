/*
 * Serves the web manager's automatic-policy screens: it lists recipes with a filter and sort kept
 * in the session, toggles and deletes recipes, builds the step-by-step wizards for triggers,
 * conditions and actions, turns wizard answers into preview descriptions, and saves a whole edited
 * scenario. Write actions are POSTs with anti-forgery validation and the manage role, while the
 * list screens also accept the view role. MyPolicies loads rows through the static
 * GetAutoPoliciesList, then runs ApplyFilterOnPolicy, which also fills the filter dropdowns, and
 * then ApplySortOnPolicy. EditPolicy gives the view the URLs of the three Load…List wizards; those
 * wizards point their previews at the GenerateDescription… actions, and the finished form is
 * posted to SaveCurrentScenario.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Miletia.AccountEngine;
using Miletia.AndroidDevicesManagement;
using Miletia.Common;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Conformity;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Conditions;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Wizard;
using Miletia.Manager.Engine.Interceptors;
using Miletia.Web.Manager.ControllersUtils;
using Miletia.Web.Manager.Models.Conformity;
namespace Miletia.Web.Manager.Controllers
{
    public class AutomaticPoliciesController : WebController
    {
        /// <summary>
        /// Returns only the empty panel partial; the policy rows themselves come from MyPolicies.
        /// Every action here with OutputCache uses NoStore and a zero duration, so browsers and
        /// proxies never reuse an earlier response.
        /// </summary>
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage,AP_right_view")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult PanelAutomaticPolicies()
        {
            return PartialView();
        }

        /// <summary>
        /// Renders the policy list. The filter lives in the session so it survives reloads, and the
        /// query string only replaces it when a real filter value is sent (enabled other than -1).
        /// </summary>
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage,AP_right_view")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult MyPolicies(string sidx = "Name", string sord = "asc", int enabled = -1, int type = -1)
        {
            var dataFilter = DataSession.apFilter;

            // On the first visit the sort column and direction come from the arguments, but both
            // filters start at 0, which means no filtering on that axis.
            if (dataFilter == null)
            {
                dataFilter = new Dictionary<string, object>()
                {
                    {"sidx", sidx},
                    {"sord", sord},
                    {"enabled", 0},
                    {"type", 0}
                };
                DataSession.apFilter = dataFilter;
            }
            else if (enabled != -1)
            {
                dataFilter["sidx"] = sidx;
                dataFilter["sord"] = sord;
                dataFilter["enabled"] = enabled;
                dataFilter["type"] = type;
            }

            // The summary figures below are taken from the full visible list before any filtering,
            // so the counters do not change when the user narrows the list.
            var policyList = GetAutoPoliciesList(Transaction, User);
            ViewData["policiesEnabled"] = policyList.Count(x => x.enabled);
            ViewData["countTriggered"] = policyList.Sum(x => x.count);
            // With no rows there is no Max to take, so DateTime.MinValue is shown instead. The
            // cast to DateTime? keeps both branches of the conditional on one type.
            ViewData["lastTriggerred"] = policyList.Count > 0 ? (DateTime?)policyList.Max(x => x.lastDateToSort) : DateTime.MinValue;
            ViewData["sidx"] = dataFilter["sidx"];
            ViewData["sord"] = dataFilter["sord"];
            ViewData["enabled"] = dataFilter["enabled"];
            ViewData["type"] = dataFilter["type"];
            ViewData["sorters"] = new string[] { "Name", "CreationDate", "LastTriggered", "MostTriggered" };

            // The filter must run before the sort. The filter step also writes the listEnabled and
            // listType dropdowns into ViewData, and the view needs them.
            policyList = ApplyFilterOnPolicy((int)dataFilter["enabled"], (int)dataFilter["type"], policyList);
            policyList = ApplySortOnPolicy(dataFilter["sidx"] as string, dataFilter["sord"] as string, policyList);

            return PartialView(policyList);
        }

        /// <summary>
        /// Returns the live counters for one recipe so the list can refresh a card without
        /// reloading. A missing id gives an HTTP 200 with a null body rather than an error.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage,AP_right_view")]
        public JsonResult GetAutomationData(int automationId)
        {
            // The request transaction is marked read-only because this action only reads.
            Transaction.IsReadOnly = true;

            var recipe = daoFactory.CreateDaoRecipe(Transaction).Get(automationId);

            if (recipe == null)
            {
                return new JsonNetResult(HttpStatusCode.OK, null, Formatting.None);
            }

            // Dates are tagged as UTC without being converted, so the JSON serializer writes them
            // with a UTC marker. ModifiedDate stays null for a recipe that has never been edited.
            var data = new
            {
                id = recipe.Id,
                count = recipe.TotalRunCount,
                lastTriggerred = DateTime.SpecifyKind(recipe.LastRunningDate, DateTimeKind.Utc),
                lastModified = recipe.ModifiedDate == null ? null : (DateTime?)DateTime.SpecifyKind((DateTime)recipe.ModifiedDate, DateTimeKind.Utc),
            };

            return new JsonNetResult(HttpStatusCode.OK, data, Formatting.None);
        }

        /// <summary>
        /// Orders the rows by one of the four sorter keys that MyPolicies also exposes. Any sord
        /// other than "asc" sorts descending, and an unknown sidx returns the list unchanged. LINQ
        /// ordering is stable, so tied rows keep their incoming order.
        /// </summary>
        private List<AutoPoliciesModel> ApplySortOnPolicy(string sidx, string sord, List<AutoPoliciesModel> list)
        {
            switch (sidx)
            {
                case "CreationDate":
                    list = (sord == "asc") ? list.OrderBy(x => x.dateToSort).ToList() : list.OrderByDescending(x => x.dateToSort).ToList();
                    break;

                case "LastTriggered":
                    list = (sord == "asc") ? list.OrderBy(x => x.lastDateToSort).ToList() : list.OrderByDescending(x => x.lastDateToSort).ToList();
                    break;

                case "MostTriggered":
                    list = (sord == "asc") ? list.OrderBy(x => x.count).ToList() : list.OrderByDescending(x => x.count).ToList();
                    break;

                case "Name":
                    list = (sord == "asc") ? list.OrderBy(x => x.title).ToList() : list.OrderByDescending(x => x.title).ToList();
                    break;
            }

            return list;
        }

        /// <summary>
        /// Filter Policies on Type and Enabled
        /// </summary>
        /// <param name="enabled"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<AutoPoliciesModel> ApplyFilterOnPolicy(int enabled, int type, List<AutoPoliciesModel> list)
        {
            // Filter codes: for enabled, 1 keeps enabled rows, 2 keeps disabled rows, and 0 or any
            // other value keeps all. For type, 1 to 4 select a trigger category. The two filters
            // combine, so enabled=2 and type=3 keeps only disabled Hello policies.
            switch (enabled)
            {
                case 1:
                    list = list.Where(x => x.enabled).ToList();
                    break;

                case 2:
                    list = list.Where(x => !x.enabled).ToList();
                    break;
            }

            // The category is matched against the localized label text, not an id, so this only
            // works while recipeCategory holds the same localized string for the current culture.
            switch (type)
            {
                case 1:
                    list = list.Where(x => x.recipeCategory == LocalizationManager.Instance["AutoPolicies_Trigger_Enroll"]).ToList();
                    break;
                case 2:
                    list = list.Where(x => x.recipeCategory == LocalizationManager.Instance["AutoPolicies_Trigger_Group"]).ToList();
                    break;
                case 3:
                    list = list.Where(x => x.recipeCategory == LocalizationManager.Instance["AutoPolicies_Trigger_Hello"]).ToList();
                    break;
                case 4:
                    list = list.Where(x => x.recipeCategory == LocalizationManager.Instance["AutoPolicies_Trigger_Change"]).ToList();
                    break;
            }

            // This runs here so the dropdowns always show the filter that was actually applied.
            CreateSelectFilterForPolicies(enabled, type);

            return list;
        }

        /// <summary>
        /// Create the Combobox list in the view
        /// </summary>
        /// <param name="enabled"></param>
        /// <param name="type"></param>
        private void CreateSelectFilterForPolicies(int enabled, int type)
        {
            // The option values 0 to 2 and 0 to 4 match the codes that ApplyFilterOnPolicy reads,
            // so a value posted back from a dropdown filters the list directly. The "--" entry is
            // never marked selected; it is shown because it is first when nothing else is
            // selected.
            var selectEmpty = new SelectListItem { Text = "-- " + Localization.Instance["Filter_EnabledFilter"] + " --", Value = "0" };
            var selectEnabled = new SelectListItem { Text = Localization.Instance["Common_Enabled"], Value = "1" };
            var selectDisabled = new SelectListItem { Text = Localization.Instance["Common_Disabled"], Value = "2" };

            switch (enabled)
            {
                case 1:
                    selectEnabled.Selected = true;
                    break;

                case 2:
                    selectDisabled.Selected = true;
                    break;
            }

            // The enabled dropdown is complete here. selectEmpty is reused below for the type
            // dropdown's placeholder, which is safe because the list above already holds the first
            // object.
            ViewData["listEnabled"] = new List<SelectListItem>()
            {
                selectEmpty, selectEnabled, selectDisabled
            };

            selectEmpty = new SelectListItem { Text = "-- " + Localization.Instance["Filter_PolicyTypeFilter"] + " --", Value = "0" };
            var selectTypeEnroll = new SelectListItem { Text = Localization.Instance["AutoPolicies_Trigger_Enroll"], Value = "1" };
            var selectTypeMoveGroup = new SelectListItem { Text = Localization.Instance["AutoPolicies_Trigger_Group"], Value = "2" };
            var selectTypeHello = new SelectListItem { Text = Localization.Instance["AutoPolicies_Trigger_Hello"], Value = "3" };
            var selectTypeInventoryChanged = new SelectListItem { Text = Localization.Instance["AutoPolicies_Trigger_Change"], Value = "4" };

            switch (type)
            {
                case 1:
                    selectTypeEnroll.Selected = true;
                    break;
                case 2:
                    selectTypeMoveGroup.Selected = true;
                    break;
                case 3:
                    selectTypeHello.Selected = true;
                    break;
                case 4:
                    selectTypeInventoryChanged.Selected = true;
                    break;
            }

            ViewData["listType"] = new List<SelectListItem>()
                {
                    selectEmpty, selectTypeEnroll, selectTypeMoveGroup, selectTypeHello, selectTypeInventoryChanged
                };
        }

        /// <summary>
        /// Static and marked NonAction, so MVC does not expose it as an endpoint and other
        /// controllers can call it with their own transaction and user. It builds one row for each
        /// recipe the user may see, then orders the rows by category.
        /// </summary>
        [NonAction]
        public static List<AutoPoliciesModel> GetAutoPoliciesList(DaoTransaction transaction, IPrincipal user)
        {
            DaoFactory daoFactory = new DaoFactory();
            List<AutoPoliciesModel> list = new List<AutoPoliciesModel>();

            // Opens its own read-only DAO context on the caller's transaction, because a static
            // method has no access to the controller's daoFactory instance.
            using (DaoContext daoContext = DaoContext.Create(daoFactory, transaction))
            {
                daoContext.ReadOnly = true;

                IList<RecipePoco> allRecipe = daoContext.Create<DaoRecipe>().GetAllForView();
                UserPoco loggedUser = daoContext.Create<DaoUser>().GetByName(user.Identity.Name);

                foreach (RecipePoco recipe in allRecipe)
                {
                    // IsGranted returns a grant level for this user and recipe, and -1 means the
                    // recipe is hidden. The degraded check receives the level by ref and may
                    // change it, so the visibility test must come after that call.
                    int grantState = ManagerCommon.IsGranted(loggedUser, recipe, true);

                    bool isDegraded = AutomaticPolicyControllerUtils.GetDegradedStateForRecipe(recipe, loggedUser, daoContext, ref grantState);

                    if (grantState != -1)
                    {
                        AutoPoliciesModel row = null;

                        // Recipes with a name use the new row layout. Nameless recipes are treated
                        // as the old format and need a different builder.
                        if (!string.IsNullOrWhiteSpace(recipe.Name))
                        {
                            row = AutomaticPolicyControllerUtils.GetNewPolicyFormat(recipe, user, daoContext);
                        }
                        else
                        {
                            row = AutomaticPolicyControllerUtils.GetOldPolicyFormat(recipe, user, daoContext);
                        }
                        // Set EnableSelect
                        if (recipe.Enable)
                        {
                            row.enabled = recipe.Enable;

                            row.enable = new List<SelectListItem>()
                                    {
                                        new SelectListItem{Text = LocalizationManager.Instance["Common_Enabled"], Value = "0", Selected = true},
                                        new SelectListItem{Text = LocalizationManager.Instance["Common_Disabled"], Value = "1", Selected = false}
                                 };
                        }
                        else
                        {
                            row.enable = new List<SelectListItem>()
                                {
                                    new SelectListItem{Text = LocalizationManager.Instance["Common_Enabled"], Value = "0", Selected = false},
                                    new SelectListItem{Text = LocalizationManager.Instance["Common_Disabled"], Value = "1", Selected = true}
                                };
                        }

                        row.isDegraded = isDegraded;
                        list.Add(row);
                    }
                }
            }

            // OrderBy is stable, so within each category the rows keep the order returned by
            // GetAllForView. MyPolicies later re-sorts by the user's chosen column.
            list = new List<AutoPoliciesModel>(list.OrderBy(x => x.recipeCategory));

            return list;
        }

        /// <summary>
        /// Flips a recipe between enabled and disabled and returns the new state so the client can
        /// update its switch. Missing and out-of-scope recipes both raise the same localized error,
        /// so the response does not reveal whether an id exists.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public bool EditState(int id)
        {
            DaoRecipe daoRecipe = this.daoFactory.CreateDaoRecipe(this.Transaction);

            RecipePoco recipe = daoRecipe.Get(id);

            if (recipe == null || !ScopeUtils.IsScenarioInScope(recipe.Id, LoggedUser, daoRecipe))
            {
                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
            }

            recipe.Enable = !recipe.Enable;

            // The modification time is stamped here so GetAutomationData reports the toggle as an
            // edit.
            recipe.ModifiedDate = DateTime.UtcNow;

            daoRecipe.Update(recipe);

            // NHibernateUtil.Initialize loads the lazy GroupsGranted collection now, inside the
            // open session, so the clone passed to the engine carries the granted groups instead
            // of an unloaded proxy.
            NHibernate.NHibernateUtil.Initialize((recipe).GroupsGranted);


            Miletia.Manager.AutomaticPolicies.TriggersData.AutomaticPolicyChangedTriggerData policyChangedTriggerData = new Miletia.Manager.AutomaticPolicies.TriggersData.AutomaticPolicyChangedTriggerData
            {
                Recipe = Utils.Clone(recipe)
            };

            // The recipe change itself is run through the policy engine as a trigger. Any commands
            // it produces are handed to the scheduler's publisher, and a null result means there
            // is nothing to publish.
            CommandPoco[] publishCommands = AutomaticPoliciesEngine.PerformTriggerData(this.Transaction, policyChangedTriggerData, -1);

            if (publishCommands != null)
            {
                SchedulingEngine.Publisher.PublishPoliciesCommands(this.Transaction, publishCommands);
            }

            return recipe.Enable;
        }

        /// <summary>
        /// Uses the same missing-or-out-of-scope guard as EditState. It returns the Enable flag the
        /// recipe had before it was deleted.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public bool DeletePolicy(int id)
        {
            DaoRecipe daoRecipe = this.daoFactory.CreateDaoRecipe(this.Transaction);

            RecipePoco recipe = daoRecipe.Get(id);

            if (recipe == null || !ScopeUtils.IsScenarioInScope(recipe.Id, LoggedUser, daoRecipe))
            {
                throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
            }

            daoRecipe.Delete(recipe);

            return recipe.Enable;
        }


        /// <summary>
        /// Removes from a recipe every inventory condition that tests a given custom field. This
        /// keeps recipes consistent when that custom field is removed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public bool DeleteCustomFieldInPolicy(int id, int customFieldId)
        {
            using (DaoContext context = DaoContext.Create(daoFactory, Transaction))
            {

                DaoRecipe daoRecipe = context.Create<DaoRecipe>();
                DaoTrigActSettings daoConditions = context.Create<DaoTrigActSettings>();

                RecipePoco recipe = daoRecipe.Get(id);
                List<TrigActSettingsPoco> poco = new List<TrigActSettingsPoco>();

                // Matching conditions are deleted from storage inside the loop, but they are
                // detached from the recipe only after the loop, because removing items from
                // ConditionSetting while the Where is still enumerating it would throw.
                foreach (TrigActSettingsPoco conditionSettings in recipe.ConditionSetting.Where(x => x.Settings is AutomaticPolicyConditionInventory))
                {
                    AutomaticPolicyConditionInventory actionInventory = conditionSettings.Settings as AutomaticPolicyConditionInventory;
                    if (actionInventory.conformityProperty != null)
                    {
                        // Both sides are compared as strings: PropertyType holds the numeric
                        // CustomField enum value as text, and Property holds the field id as text.
                        // For example, customFieldId 7 matches Property "7".
                        if (actionInventory.conformityProperty.PropertyType == ((int)ConformityPropertyType.CustomField).ToString() && actionInventory.conformityProperty.Property == customFieldId.ToString())
                        {
                            poco.Add(conditionSettings);
                            daoConditions.Delete(conditionSettings);
                        }
                    }
                }

                foreach (TrigActSettingsPoco customFieldConditionToDetach in poco)
                {
                    recipe.ConditionSetting.Remove(customFieldConditionToDetach);
                }

                // The recipe is only updated and re-stamped when at least one condition was
                // removed. A recipe with no match is left untouched, and the method still returns
                // true.
                if (poco.Count > 0)
                {
                    recipe.ModifiedDate = DateTime.UtcNow;
                    daoRecipe.Update(recipe);
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the answers of the condition wizard into a preview description. The data is a JSON
        /// array of name/value pairs, one per form field.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult GenerateDescriptionFromConditionWizard(string data)
        {
            AutomaticPolicyControllerUtils.DescriptionBuilder db = null;

            try
            {
                IList<JsonFormResult> jsonRule = new JavaScriptSerializer().Deserialize<IList<JsonFormResult>>(data);

                // The "type" entry is optional here, and Inventory is assumed when it is missing.
                // Enum.Parse accepts the numeric strings the wizard sends, so "2" maps to the
                // ConditionType with value 2. A second "type" entry makes SingleOrDefault throw.
                JsonFormResult choice = jsonRule.SingleOrDefault(x => x.name == "type");

                ConditionType type = ConditionType.Inventory;

                if (choice != null)
                {
                    type = (ConditionType)Enum.Parse(typeof(ConditionType), choice.value);
                }

                using (var context = DaoContext.Create(daoFactory, Transaction))
                {
                    switch (type)
                    {
                        case ConditionType.Conformity:
                            db = AutomaticPolicyControllerUtils.DescriptionConditionConformity(jsonRule, context);
                            break;

                        case ConditionType.Inventory:
                            db = AutomaticPolicyControllerUtils.DescriptionConditionInventory(jsonRule, context);
                            break;

                        case ConditionType.MonitoringRule:
                            db = AutomaticPolicyControllerUtils.DescriptionConditionMonitoringRule(jsonRule, context);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return Json(db, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult GenerateDescriptionFromTriggerWizard(string data)
        {
            AutomaticPolicyControllerUtils.DescriptionBuilder db = null;

            try
            {
                var genericJson = new JavaScriptSerializer().Deserialize<IList<JsonFormResult>>(data);

                // Unlike conditions, a trigger preview needs a "type" entry. If it is missing,
                // .value throws on null, the catch below handles it, and the result is a null
                // preview.
                TriggerType triggerType = (TriggerType)Enum.Parse(typeof(TriggerType), genericJson.SingleOrDefault(x => x.name == "type").value);

                using (var context = DaoContext.Create(daoFactory, Transaction))
                {
                    switch (triggerType)
                    {
                        case TriggerType.TriggerDeviceEnrollment:
                            db = AutomaticPolicyControllerUtils.DescriptionTriggerAgentEnrolled(genericJson, context);
                            break;

                        case TriggerType.TriggerDeviceStart:
                            db = AutomaticPolicyControllerUtils.DescriptionTriggerAgentHello(genericJson, context);
                            break;

                        case TriggerType.TriggerDeviceAgentInGroup:
                            // Only the group trigger needs the logged user, so its description can
                            // take the user's scope into account.
                            db = AutomaticPolicyControllerUtils.DescriptionTriggerAgentInGroup(genericJson, context, LoggedUser);
                            break;

                        case TriggerType.TriggerDeviceInventory:
                            db = AutomaticPolicyControllerUtils.DescriptionTriggerAgentChanged(genericJson, context);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return Json(db, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Saves the whole scenario posted by the rule editor. It creates or loads the recipe,
        /// rebuilds its actions, conditions, trigger and scope from the form, validates the result
        /// and commits everything in one interceptor-enabled transaction.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult SaveCurrentScenario(string data)
        {
            string retour = "OK";

            JsonRuleFormResult jsonRule = new JavaScriptSerializer().Deserialize<JsonRuleFormResult>(data);

            // The name is checked before any database work, so this error is raised without
            // opening a context.
            if (string.IsNullOrWhiteSpace(jsonRule.Name))
            {
                throw new LocalizedException("Scenario_Form_Name_Validator");
            }

            using (DaoContext context = DaoContext.CreateWithInterceptor())
            {
                DaoRecipe daoRecipe = context.Create<DaoRecipe>();

                // An existing id means an edit, which must pass the scope check. An unknown id
                // creates a new recipe that takes the posted id and gets empty collections, so the
                // Clear calls below never meet null.
                RecipePoco recipePoco = daoRecipe.Get(jsonRule.Id);

                try
                {
                    if (recipePoco != null)
                    {
                        if (!ScopeUtils.IsScenarioInScope(recipePoco.Id, LoggedUser, daoRecipe))
                        {
                            throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                        }
                        recipePoco.ModifiedDate = DateTime.UtcNow;
                    }
                    else
                    {
                        recipePoco = new RecipePoco
                        {
                            ConditionSetting = new List<TrigActSettingsPoco>(),
                            ActionsSetting = new List<TrigActSettingsPoco>(),
                            GroupsGranted = new List<GroupManual>(),
                            Id = jsonRule.Id,
                            CreateDate = DateTime.UtcNow
                        };
                    }

                    //reset the list
                    recipePoco.ConditionSetting.Clear();
                    recipePoco.ActionsSetting.Clear();

                    recipePoco.Name = jsonRule.Name;
                    recipePoco.Description = jsonRule.Description;
                    recipePoco.Enable = jsonRule.Enabled;

                    // index numbers the condition groups in posted order, starting at 1, so the
                    // second "conditions" entry is saved as group 2.
                    int index = 1;

                    bool triggerFound = false;

                    // order used for saving the values
                    //
                    // 1. actions
                    // 2. conditions
                    // 3. trigger
                    // 4. scope
                    foreach (JsonRuleFormResultContent content in jsonRule.DataJson)
                    {
                        switch (content.name)
                        {
                            case "actions":
                                AutomaticPolicyControllerUtils.SaveActionInRecipe(recipePoco, content.ListOfContents, context, LoggedUser);
                                break;

                            case "conditions":
                                AutomaticPolicyControllerUtils.SaveConditionInRecipe(recipePoco, content.ListOfContents, context, index, LoggedUser);
                                ++index;
                                break;

                            case "trigger":
                                triggerFound = AutomaticPolicyControllerUtils.SaveTriggerInRecipe(recipePoco, content.ListOfContents, context, LoggedUser);
                                break;

                            case "scope":

                                DaoGroupManual daoGroup = context.Create<DaoGroupManual>();

                                // SaveTriggerInRecipe returning true means the trigger needs no
                                // group scope, so any existing granted groups are removed.
                                if (triggerFound)
                                {
                                    //empty the actions list because there is no scope restriction
                                    recipePoco.GroupsGranted.Clear();
                                }
                                else
                                {
                                    foreach (JsonFormResultListAndDescription sublistContent in content.ListOfContents)
                                    {
                                        // Every scope sublist must name at least one group and
                                        // every named group must lie within the user's scope;
                                        // otherwise the whole save fails with a localized message.
                                        IList<string> selectedGroupIds = sublistContent.dataJson.Where(x => x.name == "group").Select(x => x.value)?.ToList();
                                        //no empty scope
                                        if (!selectedGroupIds.Any())
                                        {
                                            throw new LocalizedException("Scenario_Form_Trigger_Scope_Validator");
                                        }

                                        //validate if all the selected groups are in the scope of the user, else error
                                        if (!ScopeUtils.AreAllGroupsInUserScope(daoGroup, LoggedUser, selectedGroupIds))
                                        {
                                            throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                                        }

                                        // The group ids arrive as strings from the form, so
                                        // int.Parse converts them here. A non-numeric id throws
                                        // and reaches the generic error path.
                                        ApplicationFieldUtils.UpdateGrantableScope(daoGroup, LoggedUser, recipePoco, selectedGroupIds.Select(int.Parse).ToArray());
                                    }
                                }

                                break;
                        }
                    }

                    // A scenario needs a trigger and at least one action. The message key names
                    // the part that is missing and checks the trigger first.
                    if (recipePoco.TriggerSetting == null || recipePoco.ActionsSetting?.Count() == 0)
                    {
                        context.Transaction.Rollback();
                        throw new LocalizedException(recipePoco.TriggerSetting == null ? "Scenario_Form_Trigger_Validator" : "Scenario_Form_Action_Validator");
                    }
                    else
                    {
                        daoRecipe.SaveOrUpdate(recipePoco);

                        // For run-once scenarios an interceptor action is registered on the
                        // transaction before the commit, keyed by the recipe id that SaveOrUpdate
                        // has just given the recipe.
                        if (jsonRule.RunOnce)
                        {
                            RunOnceScenarioInterceptorAction action = new RunOnceScenarioInterceptorAction("SaveScenario", recipePoco.Id);
                            context.Transaction.Interceptor.AddInterceptorAction(action);
                        }

                        context.Commit();
                    }
                }
                catch (Exception e)
                {
                    context.Transaction.Rollback();
                    Logger.GetLogger(this, null).Error(string.Format("Error while trying to save a scenario"), e);

                    if (e is LocalizedException)
                    {
                        throw e;
                    }

                    throw new LocalizedException("Error_text");
                }
            }

            return Json(retour, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Same pattern as the trigger preview, for the five action types. Types without a case, or
        /// any failure, give a null preview.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult GenerateDescriptionFromActionWizard(string data)
        {
            AutomaticPolicyControllerUtils.DescriptionBuilder db = null;

            try
            {
                var genericJson = new JavaScriptSerializer().Deserialize<IList<JsonFormResult>>(data);

                ActionType type = (ActionType)Enum.Parse(typeof(ActionType), genericJson.SingleOrDefault(x => x.name == "type").value);

                using (var context = DaoContext.Create(daoFactory, Transaction))
                {
                    switch (type)
                    {
                        case ActionType.DeployRule:
                            db = AutomaticPolicyControllerUtils.DescriptionActionDeployRule(genericJson, context);
                            break;

                        case ActionType.MoveInGroup:
                            db = AutomaticPolicyControllerUtils.DescriptionActionMoveInGroup(genericJson, context, LoggedUser);
                            break;

                        case ActionType.PlayTemplate:
                            db = AutomaticPolicyControllerUtils.DescriptionActionPlayTemplate(genericJson, context);
                            break;

                        case ActionType.SendNotification:
                            db = AutomaticPolicyControllerUtils.DescriptionActionSendNotification(genericJson, context);
                            break;

                        case ActionType.RefreshInventory:
                            db = AutomaticPolicyControllerUtils.DescriptionActionRefreshInventory(genericJson, context);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return Json(db, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Method which modifying a policy : called when we want to edit a policy and its filter
        /// </summary>
        /// <param name="policyId">Policy ID to modify</param>
        /// <param name="groupId">Set the filter Value (id group)</param>
        /// <returns></returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult EditPolicy(int policyId = 0, int groupId = 0)
        {
            JsonRuleEditionModel jsonRule = new JsonRuleEditionModel();

            ActionResult redirect = null;

            #region common

            // Each of the three sections is given the URL of the wizard action it opens in this
            // controller, plus the element id the view uses for its item list.
            jsonRule.TriggersList = new ListOfItemsForRuleEditionModel("/AutomaticPolicies/LoadTriggersList", "TriggersListForAP");
            jsonRule.TriggersList.ButtonLocalization = Localization.Instance["Automatic_Policy_Trigger_Button"];
            jsonRule.TriggersList.TitleLocalization = Localization.Instance["Automatic_Policy_CreateRule_Trigger_Title"];
            jsonRule.TriggersList.DescriptionLocalization = Localization.Instance["Automatic_Policy_Trigger_description"];
            jsonRule.TriggersList.TitleListLocalization = Localization.Instance["Automatic_Policy_Trigger_Title_List"];

            ListOfItemsForRuleEditionModel conditionsList = new ListOfItemsForRuleEditionModel("/AutomaticPolicies/LoadConditionsList", "ConditionsListForAP");
            conditionsList.ButtonLocalization = Localization.Instance["Automatic_Policy_Condition_ToGroup_Button"];
            conditionsList.TitleLocalization = Localization.Instance["Automatic_Policy_CreateRule_Condition_Title"];
            conditionsList.DescriptionLocalization = Localization.Instance["Automatic_Policy_Condition_description"];
            conditionsList.DescriptionExtraInfos.Add(Localization.Instance["Automatic_Policy_Condition_info1"]);
            conditionsList.TitleListLocalization = Localization.Instance["Automatic_Policy_Condition_Title_List"];
            conditionsList.GroupButtonLocalization = Localization.Instance["Automatic_Policy_Condition_NewGroup_Button"];
            // Conditions are the only section with grouping: the items inside one group are ORed,
            // and the separate groups each map to the condition index that SaveCurrentScenario
            // assigns.
            conditionsList.OrInsideGroup = true;
            jsonRule.ConditionsList = conditionsList;

            jsonRule.ActionsList = new ListOfItemsForRuleEditionModel("/AutomaticPolicies/LoadActionsList", "ActionsListForAP");
            jsonRule.ActionsList.ButtonLocalization = Localization.Instance["Automatic_Policy_Action_Button"];
            jsonRule.ActionsList.TitleLocalization = Localization.Instance["Automatic_Policy_CreateRule_Action_Title"];
            jsonRule.ActionsList.DescriptionLocalization = Localization.Instance["Automatic_Policy_Action_description"];
            jsonRule.ActionsList.DescriptionExtraInfos.Add(Localization.Instance["Automatic_Policy_Action_info1"]);
            jsonRule.ActionsList.TitleListLocalization = Localization.Instance["Automatic_Policy_Action_Title_List"];

            // New scenarios start enabled; an existing recipe overwrites this below.
            jsonRule.Enabled = true;

            #endregion common

            if (policyId != 0)
            {
                JsonRuleFormResultContent jsonCondition = null;
                JsonRuleFormResultContent jsonAction = null;
                JsonRuleFormResultContent jsonTrigger = null;

                using (DaoContext context = DaoContext.Create(true))
                {
                    DaoRecipe daoRecipe = context.Create<DaoRecipe>();

                    RecipePoco recipePoco = daoRecipe.Get(policyId);

                    // The same grant and degraded check as in the list. A degraded recipe is not
                    // opened for editing, and the user is sent back to MyPolicies instead.
                    int grantState = ManagerCommon.IsGranted(LoggedUser, recipePoco, true);

                    if (AutomaticPolicyControllerUtils.GetDegradedStateForRecipe(recipePoco, LoggedUser, context, ref grantState))
                    {
                        redirect = RedirectToAction("MyPolicies", "AutomaticPolicies");
                    }
                    else
                    {
                        //Compatibility for olds actions without user logged
                        if (recipePoco.Name == null)
                        {
                            jsonRule.TriggersList.ItemsListAddItemUrl = "/AutomaticPolicies/LoadTriggersListForOldPolicy";
                        }

                        _logger.Info($"Edit scenario '{recipePoco.Name}' (id: {recipePoco.Id})");

                        bool warn = false;

                        // warn is filled by the condition loader through ref and passed to the
                        // view as jsonRule.Warn.
                        jsonCondition = AutomaticPolicyControllerUtils.EditionGetConditionsData(recipePoco, context, LoggedUser, ref warn);

                        jsonAction = AutomaticPolicyControllerUtils.EditionGetActionsData(recipePoco, context, LoggedUser);

                        jsonTrigger = AutomaticPolicyControllerUtils.EditionGetTriggerData(recipePoco, context, LoggedUser);

                        jsonRule.TriggersList.ItemsList = jsonTrigger;

                        // jsonTrigger is the same object already placed in ItemsList, so anything
                        // the description builder sets on it reaches the view.
                        AutomaticPolicyControllerUtils.BuildDescriptionFromJsonRuleFormResultContent(jsonTrigger, context, LoggedUser);

                        jsonRule.Warn = warn;

                        jsonRule.ConditionsList.ItemsList = jsonCondition;

                        jsonRule.ActionsList.ItemsList = jsonAction;

                        jsonRule.Name = recipePoco.Name;

                        jsonRule.Description = recipePoco.Description;

                        jsonRule.ApplicationField = recipePoco.GroupsGranted.Select(x => x.Id).ToList();

                        jsonRule.Enabled = recipePoco.Enable;
                    }
                }
            }

            // The id is copied whether or not the load succeeded, so the editor posts back to the
            // same recipe id on save.
            jsonRule.Id = policyId;

            if (groupId > 0)
            {
                jsonRule.RuleEditionFilters = new RuleEditionFilter()
                {
                    GroupId = groupId
                };
                // A group filter replaces the granted groups, even those loaded from an existing
                // recipe.
                jsonRule.ApplicationField = new List<int>() { jsonRule.RuleEditionFilters.GroupId };
            }

            // The redirect from the degraded case takes priority over rendering the editor.
            return redirect ?? PartialView(jsonRule);
        }

        /// <summary>
        /// Lists the five notification mail groups for the notification action. Users without the
        /// notification right get an empty list rather than an error.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadGroupsNotifications()
        {
            var groups = new List<SelectListItem>();

            if (RoleUtils.CanUseNotification(LoggedUser))
            {
                List<string> groupName = AutomaticPolicyControllerUtils.GetNotificationsGroups();

                string name;
                string name2;
                string name3;
                string name4;
                string name5;

                DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup1Name, out name, mail => mail ?? Localization.Instance["Mail_Grouping_Group1"]);
                DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup2Name, out name2, mail => mail ?? Localization.Instance["Mail_Grouping_Group2"]);
                DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup3Name, out name3, mail => mail ?? Localization.Instance["Mail_Grouping_Group3"]);
                DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup4Name, out name4, mail => mail ?? Localization.Instance["Mail_Grouping_Group4"]);
                DaoManagerConfiguration.GetConfig(ConfigNames.MailToGroup5Name, out name5, mail => mail ?? Localization.Instance["Mail_Grouping_Group5"]);

                // The list from GetNotificationsGroups must hold at least five names, because
                // indexes 0 to 4 are read directly. The option values 1 to 5 are the group
                // numbers.
                SelectListItem group1 = new SelectListItem { Text = groupName[0], Value = "1" };
                SelectListItem group2 = new SelectListItem { Text = groupName[1], Value = "2" };
                SelectListItem group3 = new SelectListItem { Text = groupName[2], Value = "3" };
                SelectListItem group4 = new SelectListItem { Text = groupName[3], Value = "4" };
                SelectListItem group5 = new SelectListItem { Text = groupName[4], Value = "5" };

                groups.Add(group1);
                groups.Add(group2);
                groups.Add(group3);
                groups.Add(group4);
                groups.Add(group5);
            }

            return Json(groups, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lists the task templates the user may run, each with a parent category item attached as
        /// OptGroup. An empty result, including when the user lacks the right, raises a localized
        /// error instead of returning an empty list.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadTaskTemplatesDetails()
        {
            var list = new List<SelectListWizardItem>();

            if (RoleUtils.CanSeeTaskTemplate(LoggedUser))
            {
                DaoTemplate daoTask = null;

                using (DaoContext context = DaoContext.Create(daoFactory, Transaction))
                {
                    daoTask = context.Create<DaoTemplate>();

                    Transaction.IsReadOnly = true;

                    // The scope-filtered templates are listed into memory before grouping.
                    // Templates with no category form one group whose key is null, which is
                    // labelled with the "no category" text below.
                    var groupedList = daoTask.GetAllNotRemoved().Where(x => ScopeUtils.IsTaskTemplateInUserScope(x.Id, LoggedUser, daoTask)).ToList().GroupBy(x => x.Category).ToList();

                    foreach (IGrouping<CategoryPoco, TemplatePoco> task in groupedList)
                    {
                        SelectListWizardItem i = null;

                        if (task.Key != null)
                        {
                            i = new SelectListWizardItem() { Text = task.Key.Name };
                        }
                        else
                        {
                            i = new SelectListWizardItem() { Text = Localization.Instance["TaskTemplatesLibrary_NoCategory"] };
                        }

                        foreach (var template in task)
                        {
                            SelectListWizardItem item = new SelectListWizardItem()
                            {
                                Text = template.Name,
                                Value = template.Id.ToString(),
                                OptGroup = i
                            };

                            list.Add(item);
                        }
                    }
                }
            }

            if (list.Count() == 0)
            {
                throw new LocalizedException("Scenario_Form_No_Templates");
            }

            // The final order is by template name alone, across categories; each item keeps its
            // category only through OptGroup.
            return Json(list.OrderBy(x => x.Text), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the in-scope groups with the root first, where the root is labelled as "all
        /// groups" and given a special description, and the rest follow sorted by name. GroupLevel
        /// is set so the client can indent the tree.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadGroupsWithRootGroup(string property)
        {
            List<SelectListWizardItem> listGroups = new List<SelectListWizardItem>();

            using (DaoContext context = DaoContext.Create(true))
            {
                DaoGroupManual daoGroupManual = context.Create<DaoGroupManual>();

                // indexRootToDelete is the root's position among the groups actually added, not
                // among all groups, because indexLoop only advances for groups in scope.
                int indexRootToDelete = 0;
                int indexLoop = 0;

                foreach (GroupManual group in daoGroupManual.GetAllGroupsWithoutAdGroups())
                {
                    if (ScopeUtils.IsGroupInUserScope(group.Id, LoggedUser, context))
                    {
                        string groupPath = ScopeUtils.GetGroupFullPath(group, LoggedUser, context);

                        var groupName = (group.Name == GroupManual.ROOT_GROUP) ? Localization.Instance["GroupsController_all_groups"] : group.Name;

                        SelectListWizardItem item = new SelectListWizardItem()
                        {
                            Text = groupName,
                            Value = group.Id.ToString(),
                            Description = groupPath
                        };

                        item.GroupLevel = Miletia.Manager.Common.Domain.Groups.GroupsUtils.GetStaticGroupLevel(group);

                        listGroups.Add(item);

                        if (group.Name == GroupManual.ROOT_GROUP)
                        {
                            indexRootToDelete = indexLoop;
                        }

                        indexLoop++;
                    }
                }

                // For example, [B, root, A] sets the index to 1. Removing that item leaves [B, A],
                // sorting gives [A, B], and inserting the root at the front gives [root, A, B].
                if (listGroups.Count > 0)
                {
                    SelectListWizardItem rootGroup = listGroups[indexRootToDelete];

                    rootGroup.Description = Localization.Instance["action_moveToGroup_root_group"];

                    listGroups.RemoveAt(indexRootToDelete);

                    listGroups = listGroups.OrderBy(x => x.Text).ToList();

                    listGroups.Insert(0, rootGroup);
                }
            }


            if (listGroups.Count() == 0)
            {
                throw new LocalizedException("Scenario_Form_No_Groups");
            }

            return Json(listGroups, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Like LoadGroupsWithRootGroup but without the root group and with no level data; the
        /// in-scope groups are returned sorted by name, and an empty result raises a localized
        /// error.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadGroups(string property)
        {
            List<SelectListWizardItem> listGroups = new List<SelectListWizardItem>();

            using (DaoContext context = DaoContext.Create(true))
            {
                DaoGroupManual daoGroupManual = context.Create<DaoGroupManual>();

                foreach (GroupManual group in daoGroupManual.GetAllGroupsWithoutAdGroups().Where(x => x.Name != GroupManual.ROOT_GROUP))
                {
                    if (ScopeUtils.IsGroupInUserScope(group.Id, LoggedUser, context))
                    {
                        string groupPath = ScopeUtils.GetGroupFullPath(group, LoggedUser, context);

                        var groupName = (group.Name == GroupManual.ROOT_GROUP) ? Localization.Instance["GroupsController_all_groups"] : group.Name;

                        SelectListWizardItem item = new SelectListWizardItem()
                        {
                            Text = groupName,
                            Value = group.Id.ToString(),
                            Description = groupPath
                        };

                        listGroups.Add(item);
                    }
                }
            }


            if (listGroups.Count() == 0)
            {
                throw new LocalizedException("Scenario_Form_No_Groups");
            }

            return Json(listGroups.OrderBy(x => x.Text), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Method which load all details for the conformity list in the action UI
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadConformityDetailsForConditionList()
        {
            var conformityList = new List<SelectListItem>();

            if (RoleUtils.CanSeeConformityTemplate(LoggedUser))
            {
                Transaction.IsReadOnly = true;

                using (DaoContext context = DaoContext.Create(daoFactory, Transaction))
                {
                    DaoConformity daoConformity = context.Create<DaoConformity>();

                    foreach (var conformity in daoConformity.GetAll().OrderBy(x => x.Name))
                    {
                        if (ScopeUtils.IsConformityTemplateInScope(conformity, LoggedUser, context))
                        {
                            SelectListItem data = new SelectListItem
                            {
                                Text = conformity.Name,
                                Value = conformity.Id.ToString()
                            };

                            conformityList.Add(data);
                        }
                    }
                }
            }

            if (conformityList.Count() == 0)
            {
                throw new LocalizedException("Scenario_Form_No_Conformity");
            }

            return Json(conformityList, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Method which load all details for the monitoring rule list in the action UI
        /// </summary>
        /// <returns></returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadMonitoringRuleDetailsForConditionList()
        {
            var monitoringRuleList = new List<SelectListItem>();

            if (RoleUtils.CanSeeMonitoringRule(LoggedUser))
            {
                Transaction.IsReadOnly = true;

                using (DaoContext context = DaoContext.Create(daoFactory, Transaction))
                {
                    DaoMonitoringRule daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(Transaction);

                    foreach (var rule in daoMonitoringRule.GetAll().Where(x => !x.Removed).OrderBy(x => x.Name))
                    {
                        if (ScopeUtils.IsMonitoringRuleInUserScope(rule.Id, LoggedUser, daoMonitoringRule))
                        {
                            SelectListItem data = new SelectListItem
                            {
                                Text = rule.Name,
                                Value = rule.Id.ToString()
                            };

                            monitoringRuleList.Add(data);
                        }
                    }
                }
            }

            if (monitoringRuleList.Count() == 0)
            {
                throw new LocalizedException("Scenario_Form_No_Rule");
            }

            return Json(monitoringRuleList.OrderBy(x => x.Text), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the first page of the trigger wizard: one "type" select with an option per
        /// trigger type, plus a next-page entry for each option keyed by the type's numeric value.
        /// In this version every next page is null, so choosing a trigger ends the wizard.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadTriggersList()
        {
            var wizard = new JsonWizard();

            wizard.Title = "Automatic_Policy_Trigger_Title";

            wizard.PreviewBuilderUrl = "/automaticPolicies/GenerateDescriptionFromTriggerWizard";

            wizard.Page = new WizardPage("Automatic_Policy_Trigger_Choice1");

            WizardSelectField wizardSelectField = new WizardSelectField(string.Empty, "type");

            wizardSelectField.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Trigger_EmptyOptionLocalization"];

            wizard.Page.Description = "Automatic_Policy_Trigger_Inventory_Change_Scope_Title";

            // Distinct is applied because Enum.GetValues returns an entry for each name, so enum
            // members that share a value would otherwise appear twice.
            foreach (TriggerType type in Enum.GetValues(typeof(TriggerType)).Cast<TriggerType>().Distinct())
            {
                WizardPage page = null;

                string description = string.Empty;

                string select = string.Empty;

                bool remove = false;

                switch (type)
                {
                    case TriggerType.TriggerDeviceEnrollment:
                        // The enrollment trigger is left out for users who may not enroll devices,
                        // both as an option and as a next page.
                        if (!RoleUtils.CanEnrollDevices(LoggedUser))
                        {
                            remove = true;
                        }
                        select = "Automatic_Policy_TriggerDeviceEnrollment";
                        description = "Automatic_Policy_Trigger_Enrollment_Description";
                        break;

                    case TriggerType.TriggerDeviceAgentInGroup:
                        select = "Automatic_Policy_TriggerDeviceAgentInGroup";
                        description = "Automatic_Policy_Trigger_MoveDeviceInGroup_Description";
                        break;

                    case TriggerType.TriggerDeviceInventory:
                        select = "Automatic_Policy_TriggerDeviceInventory";
                        description = "Automatic_Policy_Trigger_InventoryChange_Description";
                        break;

                    case TriggerType.TriggerDeviceStart:
                        select = "Automatic_Policy_TriggerDeviceStart";
                        description = "Automatic_Policy_Trigger_DeviceStart_Description";
                        break;
                }

                if (!remove)
                {
                    // A type without a case keeps an empty select key, so it gets no option, but
                    // it still receives a next-page entry.
                    if (select != string.Empty)
                    {
                        var deploy = new SelectListWizardItem() { Text = Localization.Instance[select], Value = ((int)type).ToString() };

                        wizardSelectField.SelectElements.Add(deploy);
                    }

                    wizardSelectField.NextPages.Add(new WizardPageConditions(page, ((int)type).ToString(), description));
                }
            }

            wizard.Page.PageElements.Add(wizardSelectField);

            return Json(wizard, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The trigger wizard used for old, nameless recipes. It matches LoadTriggersList except
        /// that the group and inventory-change triggers lead to further wizard pages built by the
        /// utility class.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadTriggersListForOldPolicy()
        {
            var wizard = new JsonWizard();

            wizard.Title = "Automatic_Policy_Trigger_Title";

            wizard.PreviewBuilderUrl = "/automaticPolicies/GenerateDescriptionFromTriggerWizard";

            wizard.Page = new WizardPage("Automatic_Policy_Trigger_Choice1");

            WizardSelectField wizardSelectField = new WizardSelectField(string.Empty, "type");

            wizardSelectField.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Trigger_EmptyOptionLocalization"];

            wizard.Page.Description = "Automatic_Policy_Trigger_Inventory_Change_Scope_Title";

            foreach (TriggerType type in Enum.GetValues(typeof(TriggerType)).Cast<TriggerType>().Distinct())
            {
                WizardPage page = null;

                string description = string.Empty;

                string select = string.Empty;

                bool remove = false;

                switch (type)
                {
                    case TriggerType.TriggerDeviceEnrollment:

                        if (!RoleUtils.CanEnrollDevices(LoggedUser))
                        {
                            remove = true;
                        }

                        select = "Automatic_Policy_TriggerDeviceEnrollment";
                        description = "Automatic_Policy_Trigger_Enrollment_Description";
                        break;

                    case TriggerType.TriggerDeviceAgentInGroup:
                        select = "Automatic_Policy_TriggerDeviceAgentInGroup";
                        description = "Automatic_Policy_Trigger_MoveDeviceInGroup_Description";
                        page = AutomaticPolicyControllerUtils.WizardTriggerAgentInGroup();
                        break;

                    case TriggerType.TriggerDeviceInventory:
                        select = "Automatic_Policy_TriggerDeviceInventory";
                        description = "Automatic_Policy_Trigger_InventoryChange_Description";
                        page = AutomaticPolicyControllerUtils.WizardTriggerAgentChange();
                        break;

                    case TriggerType.TriggerDeviceStart:
                        select = "Automatic_Policy_TriggerDeviceStart";
                        description = "Automatic_Policy_Trigger_DeviceStart_Description";
                        break;
                }

                if (!remove)
                {
                    if (select != string.Empty)
                    {
                        var deploy = new SelectListWizardItem() { Text = Localization.Instance[select], Value = ((int)type).ToString() };

                        wizardSelectField.SelectElements.Add(deploy);
                    }

                    wizardSelectField.NextPages.Add(new WizardPageConditions(page, ((int)type).ToString(), description));
                }
            }

            wizard.Page.PageElements.Add(wizardSelectField);

            return Json(wizard, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Builds the action wizard. Each action type is shown only when the user holds the right
        /// it needs, and Refresh Inventory needs none. Types with a follow-up page also expose the
        /// chosen "type" to that page through ShowInputValues.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadActionsList()
        {
            var wizard = new JsonWizard();

            wizard.Title = "Automatic_Policy_Actions_Add";

            wizard.PreviewBuilderUrl = "/automaticPolicies/GenerateDescriptionFromActionWizard";

            wizard.Page = new WizardPage("Automatic_Policy_Action_Choose");

            WizardSelectField wizardSelectField = new WizardSelectField(string.Empty, "type");

            wizardSelectField.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_Action_EmptyOptionLocalization"];

            wizard.Page.Description = "Automatic_Policy_Action_Choose";

            foreach (ActionType type in Enum.GetValues(typeof(ActionType)).Cast<ActionType>().Distinct())
            {
                string select = string.Empty;

                string description = string.Empty;

                WizardPage page = null;

                bool remove = false;

                switch (type)
                {
                    case ActionType.DeployRule:
                        if (!RoleUtils.CanSeeMonitoringRule(LoggedUser))
                        {
                            remove = true;
                        }

                        page = AutomaticPolicyControllerUtils.WizardPageActionDeployRule();
                        description = "Automatic_Policy_Action_DeployRule_Description";
                        select = "Automatic_Policy_Action_DeployRule";
                        break;

                    case ActionType.MoveInGroup:
                        if (!RoleUtils.CanManageGroups(LoggedUser))
                        {
                            remove = true;
                        }
                        description = "Automatic_Policy_Action_MoveGroup_Description";
                        select = "Automatic_Policy_Action_MoveToGroup";
                        page = AutomaticPolicyControllerUtils.WizardPageActionMoveGroup();
                        break;

                    case ActionType.SendNotification:
                        if (!RoleUtils.CanUseNotification(LoggedUser))
                        {
                            remove = true;
                        }

                        description = "Automatic_Policy_Action_Notification_Description";
                        select = "Automatic_Policy_Action_Notification";
                        page = AutomaticPolicyControllerUtils.WizardPageActionSendNotification();
                        break;

                    case ActionType.PlayTemplate:
                        if (!RoleUtils.CanSeeTaskTemplate(LoggedUser))
                        {
                            remove = true;
                        }
                        description = "Automatic_Policy_Action_PlayTemplate_Description";
                        select = "Automatic_Policy_Action_PlayTemplate";
                        page = AutomaticPolicyControllerUtils.WizardPageActionPlayTemplate();
                        break;

                    case ActionType.RefreshInventory:
                        description = "Automatic_Policy_Action_RefreshInventory_Description";
                        select = "Automatic_Policy_Action_RefreshInventory";
                        break;
                }

                if (!remove)
                {
                    if (select != string.Empty)
                    {
                        var deploy = new SelectListWizardItem() { Text = Localization.Instance[select], Value = ((int)type).ToString() };

                        wizardSelectField.SelectElements.Add(deploy);
                    }

                    // Refresh Inventory has no settings page, so its next-page entry is null and
                    // picking it completes the wizard immediately.
                    if (page != null)
                    {
                        wizardSelectField.NextPages.Add(new WizardPageConditions(page, ((int)type).ToString(), description));
                        page.ShowInputValues.Add(new SelectListWizardItem() { Text = "Automatic_Policy_Action_InputValue", Value = "type" });
                    }
                    else
                    {
                        wizardSelectField.NextPages.Add(new WizardPageConditions(null, ((int)type).ToString(), description));
                    }
                }
            }

            wizard.Page.PageElements.Add(wizardSelectField);

            return Json(wizard, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Builds the condition wizard. The option labels are already localized here, and the
        /// select key is passed as the third argument of each next-page entry, whereas the trigger
        /// and action wizards pass a description key there.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult LoadConditionsList()
        {
            var wizard = new JsonWizard();

            wizard.Title = "Automatic_Policy_Condition_Title";

            wizard.PreviewBuilderUrl = "/automaticPolicies/GenerateDescriptionFromConditionWizard";

            // we creae the initial page
            // we use this page as parent to create the next pages
            wizard.Page = new WizardPage("Automatic_Policy_Condition_Choice1");

            WizardSelectField wizardSelectField = new WizardSelectField(string.Empty, "type");

            wizardSelectField.EmptyOptionLocalization = Localization.Instance["Automatic_Policy_Condition_EmptyOptionLocalization"];

            wizard.Page.MessageTitle = "Automatic_Policy_Condition_Title";

            wizard.Page.Description = "Automatic_Policy_Condition_Choose_Condition";

            foreach (ConditionType type in Enum.GetValues(typeof(ConditionType)).Cast<ConditionType>().Distinct())
            {
                var select = string.Empty;

                WizardPage page = null;

                string text = string.Empty;

                bool remove = false;

                switch (type)
                {
                    case ConditionType.MonitoringRule:
                        if (!RoleUtils.CanSeeMonitoringRule(LoggedUser))
                        {
                            remove = true;
                        }

                        text = Localization.Instance["Automatic_Policy_Condition_Type_monitoring"];
                        page = AutomaticPolicyControllerUtils.WizardPageConditionsMonitoringRule();
                        select = "Automatic_Policy_Condition_Rule";
                        break;

                    case ConditionType.Conformity:
                        if (!RoleUtils.CanSeeConformityTemplate(LoggedUser))
                        {
                            remove = true;
                        }

                        text = Localization.Instance["Automatic_Policy_Condition_Type_conformity"];
                        page = AutomaticPolicyControllerUtils.WizardPageConditionsConformity();
                        select = "Automatic_Policy_Condition_Conformity";
                        break;

                    // Inventory conditions have no right check and are always offered.
                    case ConditionType.Inventory:
                        text = Localization.Instance["Automatic_Policy_Condition_Type_inventory"];
                        page = AutomaticPolicyControllerUtils.WizardPageConditionsInventory();
                        select = "Automatic_Policy_Condition_Inventory";
                        break;
                }

                if (!remove)
                {
                    var item = new SelectListWizardItem() { Text = text, Value = ((int)type).ToString() };

                    wizardSelectField.SelectElements.Add(item);

                    // The chosen type is added to the next page's ShowInputValues so the following
                    // page and the preview know which kind of condition is being built.
                    page.ShowInputValues.Add(new SelectListWizardItem() { Text = "Automatic_Policy_Condition_InputValue", Value = "type" });

                    // we add all possible responses
                    wizardSelectField.NextPages.Add(new WizardPageConditions(page, ((int)type).ToString(), select));
                }
            }

            wizard.Page.PageElements.Add(wizardSelectField);

            return Json(wizard, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Flattens granted groups and their descendants into dropdown items, parents before
        /// children. For example, A with child B gives [A, B]. A null entry or the root group is
        /// replaced by the full set of top-level groups, walked the same way. Only GroupManual
        /// children are followed.
        /// </summary>
        private List<SelectListItem> GetAllGroupsFromGranted(IList<GroupManual> groups)
        {
            List<SelectListItem> result = new List<SelectListItem>();

            foreach (var grant in groups)
            {
                if (grant != null && grant.Name != GroupManual.ROOT_GROUP)
                {
                    result.Add(new SelectListItem() { Text = grant.Name, Value = grant.Id.ToString() });
                    result.AddRange(GetAllGroupsFromGranted((grant.Childs.Where(x => x is GroupManual).Cast<GroupManual>()).ToList()));
                }
                else
                {
                    DaoGroupManual daoGroupManual = daoFactory.CreateDaoGroupManual(Transaction);
                    result.AddRange(GetAllGroupsFromGranted(daoGroupManual.GetAllRootGroups()));
                }
            }

            return result;
        }

        /// <summary>
        /// Suggests existing values for an inventory property in the condition wizard. Properties
        /// not in inventoryValuesList return an empty list. Most properties map to a distinct-value
        /// query over agents, while the write-filter and DHCP properties return fixed lists.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [System.Web.Mvc.Authorize(Roles = "AP_right_manage")]
        public JsonResult GetPredefinedValues(string property)
        {
            IList<string> values = new List<string>();

            if (AutomaticPolicyControllerUtils.inventoryValuesList.Contains(property))
            {
                DaoAgent daoAgent = daoFactory.CreateDaoAgent(Transaction);

                switch (property)
                {
                    case "Inventory.OperatingSystem.BuildNumber":
                        values = daoAgent.GetAllDistinctBuildNumber();
                        break;

                    case "Inventory.Computer.Manufacturer":
                        values = daoAgent.GetAllDistinctManufacturer();
                        break;

                    case "Inventory.Computer.Model":
                        values = daoAgent.GetAllDistinctComputerModel();
                        break;

                    case "Inventory.OperatingSystem.OsName":
                        values = daoAgent.GetAllDistinctOsName();
                        break;

                    case "Inventory.Processors.UniqArchitecture":
                        values = daoAgent.GetAllDistinctArchitecture();
                        break;

                    case "Inventory.Processors.TotalCores":
                        values = daoAgent.GetAllDistinctTotalCores();
                        break;

                    case "Inventory.Processors.UniqModel":
                        values = daoAgent.GetAllDistinctProcessorModel();
                        break;

                    case "Inventory.Bios.Model":
                        values = daoAgent.GetAllDistinctBiosModel();
                        break;

                    case "DeviceAgentVersion":
                        values = daoAgent.GetAllDistinctDAVersion();
                        break;

                    case "Tag1":
                        values = daoAgent.GetAllDistinctTag1();
                        break;

                    case "Tag2":
                        values = daoAgent.GetAllDistinctTag2();
                        break;

                    case "Tag3":
                        values = daoAgent.GetAllDistinctTag3();
                        break;

                    case "Tag4":
                        values = daoAgent.GetAllDistinctTag4();
                        break;

                    case "Tag5":
                        values = daoAgent.GetAllDistinctTag5();
                        break;

                    case "TagAuto1":
                        values = daoAgent.GetAllDistinctTagAuto1();
                        break;

                    case "TagAuto2":
                        values = daoAgent.GetAllDistinctTagAuto2();
                        break;

                    case "TagAuto3":
                        values = daoAgent.GetAllDistinctTagAuto3();
                        break;

                    case "TagAuto4":
                        values = daoAgent.GetAllDistinctTagAuto4();
                        break;

                    case "TagAuto5":
                        values = daoAgent.GetAllDistinctTagAuto5();
                        break;

                    case "NetworkAddress":
                        values = daoAgent.GetAllDistinctNetworkAddress();
                        break;

                    case "MachineName":
                        values = daoAgent.GetAllDistinctMachineName();
                        break;

                    case "IpAddress":
                        values = daoAgent.GetAllDistinctIpAddress();
                        break;

                    case "MacAddress":
                        values = daoAgent.GetAllDistinctMacAddress();
                        break;

                    case "WriteFilterType":
                        values.Add("NONE");
                        values.Add("NOT_AVAILABLE");
                        values.Add("NOT_INSTALLED");
                        values.Add("UWF");
                        values.Add("FBWF");
                        values.Add("EWF");
                        break;

                    case "WriteFilterState":
                        values.Add("true");
                        values.Add("false");
                        break;

                    case "Dhcp":
                        values.Add("true");
                        values.Add("false");
                        break;
                }
            }

            // The values are sorted as strings, so numeric ones such as TotalCores order as text;
            // for example "12" comes before "4".
            values = values.OrderBy(x => x).ToList();

            return Json(values);
        }
    }
}
