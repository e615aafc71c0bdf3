/*
 * Serves the compliance-template screens of the web manager. It renders partial views, returns
 * JSON for the template list, template details and per-property results, and handles edits to
 * templates, their scope and their custom-field properties. Reads use read-only transactions and
 * the shared ConformityEngine and ConformityDataManager singletons, with results limited to the
 * logged user's group scope. Writes open a DaoContext, register interceptor actions and hook
 * TransactionCommitted so that recalculation starts only after commit. Detail views come from
 * ConformityViewMenu, which spreads properties into tabs and categories through the table
 * builders, LoadProperty(ies)InView and CreateCategory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Miletia.AccountEngine;
using Miletia.Common;
using Miletia.Common.Conformity;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.ThreadUtils;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Conformity.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Wizard;
using Miletia.Manager.Conformity;
using Miletia.Manager.Conformity.Models;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;
using Miletia.Web.Manager.Models.Conformity;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// Actions rely on LoggedUser, Transaction, daoFactory, DataSession and _asyncEngine, which
    /// come from WebController. The Authorize role lists separate viewers from managers, and some
    /// actions check the manage role again inside the method body.
    /// </summary>
    public class ConformityController : WebController
    {
        #region web views
        /// <summary>
        /// Name of the root group that stands for every group. Scope code detects the "all groups"
        /// choice by comparing a group's Name with this value, and JSON output shows that group
        /// under a localized label instead.
        /// </summary>
        private const string AllGroupsName = GroupManual.ROOT_GROUP;
        /// <summary>
        /// Both are process-wide singletons shared by every request. The engine computes compliance
        /// and tracks which templates are being recalculated. The data manager serves the
        /// per-property results that the views and charts read.
        /// </summary>
        private readonly ConformityEngine _conformityEngine = ConformityEngine.Instance;
        private readonly ConformityDataManager _conformityDataManager = ConformityDataManager.Instance;

        /// <summary>
        /// Duration 0 with NoStore keeps the partial out of server and browser caches, so the panel
        /// is rebuilt on every request.
        /// </summary>
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public ActionResult PanelConformity()
        {
            return PartialView();
        }
        private ConformityTemplateData GetConformityTemplateData(ConformityTemplatePoco template)
        {
            // A template with no GroupsGranted collection gives an empty id list. Otherwise its
            // groups are cut to those granted to the logged user and reduced to ids.
            var groups = template.GroupsGranted == null ? null : ManagerCommon.GetGrantedGroups(template.GroupsGranted, LoggedUser).Select(x => x.Id).ToList();
            IList<int> groupsId = groups ?? new List<int>();
            var userScope = daoFactory.CreateDaoGroupManual(Transaction).GetUserScope(LoggedUser);
            // Recipes that reference the template decide CanBeDeleted below. This is the same
            // check DeleteConformityTemplate makes before it refuses to delete.
            var recipes = daoFactory.CreateDaoRecipe(Transaction).GetRecipeWithConformity(template.Id);
            // ComputeCompliance returns the percentage and fills the device count and the
            // compliant-device count through out parameters, all limited to the user's scope.
            // Initialized tells the client whether the data manager has finished loading.
            return new ConformityTemplateData()
            {
                Id = template.Id,
                Compliance = _conformityEngine.ComputeCompliance(template, out int agentsNumber, out int agentsInCompliance, userScope),
                IsCalculating = _conformityEngine.IsTemplateInProcessingList(template.Id),
                Groups = groupsId,
                NbDevices = agentsNumber,
                CompliantDevices = agentsInCompliance,
                Initialized = _conformityDataManager.InitializationFinished,
                CanBeDeleted = recipes == null || recipes.Count == 0
            };
        }
        /// <summary>
        /// Loads the devices on device list.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public void LoadDevicesOnDevicesList(int[] devices)
        {
            // The transaction is set read-only before any DAO is created, because this action only
            // reads agents. The selection it builds lives in the session, not in the database.
            Transaction.IsReadOnly = true;
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var listOfAgents = new List<ConformityAgentDetailPoco>();
                var daoAgent = context.Create<DaoAgent>();
                foreach (var deviceId in devices)
                {
                    // Each id is looked up on its own. An id with no matching agent gives null,
                    // which is filtered out below instead of failing the request.
                    var agent = daoAgent.GetConformityAgentLight(deviceId);
                    listOfAgents.Add(agent);
                }
                // The previous selection is cleared first, so the session ends up holding only the
                // agents resolved from this request. An empty or fully unresolved array leaves the
                // selection empty.
                DataSession.ClearSelectedAgents();
                var enrolledAgents = listOfAgents.Where(x => x != null);

                foreach (var selectedAgent in enrolledAgents)
                {
                    DataSession.AddSelectedAgent(selectedAgent.AgentIdentifier);
                }
            }
        }

        /// <summary>
        /// Function to get the conformity template with props and results
        /// </summary>
        /// <param name="templateId">Template ID to get the properties and results</param>
        /// <returns>Json</returns>
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public JsonResult GetTemplateDetails(int templateId)
        {
            // Read-only request. The same userScope is passed to ComputeCompliance and to every
            // GetPropertyResults call below, so the counts and the per-device lists cover the same
            // devices.
            Transaction.IsReadOnly = true;
            var template = daoFactory.CreateDaoConformity(Transaction).Get(templateId);
            var userScope = daoFactory.CreateDaoGroupManual(Transaction).GetUserScope(LoggedUser);
            var templatePercentage = _conformityEngine.ComputeCompliance(template, out int agentsNumber, out int agentsNumberInCompliance, userScope);
            // IsPublished is true once at least one group is granted, so a template with an empty
            // scope counts as unpublished. TemplateGroups starts empty and gets one entry per
            // property group below.
            var conformityPropertyTemplateJson = new JsonConformityTemplateProperty
            {
                Description = template.Description,
                Name = template.Name,
                TemplateGroups = new List<JsonConformityTemplatePropertyGroup>(),
                IsCalculating = _conformityEngine.IsTemplateInProcessingList(templateId),
                Id = templateId,
                DevicesNb = agentsNumber,
                Compliance = templatePercentage,
                IsPublished = template.GroupsGranted.Count > 0
            };
            // Properties that share a PropertyGroupId form one rule group. Each group becomes one
            // JSON group holding one result entry per property.
            var groupedProperties = template.Properties.GroupBy(x => x.PropertyGroupId).ToDictionary(x => x.Key, x => x.ToList());
            foreach (var propertyGroup in groupedProperties.Keys)
            {
                var actualPropGroup = groupedProperties[propertyGroup];
                var conformityPropertyGroupJson = new JsonConformityTemplatePropertyGroup()
                {
                    GroupProperties = new List<JsonConformityTemplatePropertyResult>(),
                    PropertyGroupId = propertyGroup
                };

                // firstRun marks the first property of a group, whose device lists seed the
                // group's lists. Each later property is combined into them.
                var firstRun = true;
                foreach (var property in actualPropGroup)
                {
                    // Results are fetched for this property and still filtered by PropertyId
                    // below. A row with a null Result counts as neither compliant nor
                    // non-compliant.
                    var actualResults = _conformityDataManager.GetPropertyResults(property.Id, userScope);

                    var actualResultsWithValue = actualResults.Where(x => x.PropertyId == property.Id && x.Result != null && x.Result.Value).Select(x => x.AgentId);
                    var actualResultsWithValueFail = actualResults.Where(x => x.PropertyId == property.Id && x.Result != null && x.Result.Value == false).Select(x => x.AgentId);

                    if (firstRun)
                    {
                        conformityPropertyGroupJson.DevicesIdentifierCompliant = actualResultsWithValue.ToList();
                        conformityPropertyGroupJson.DevicesIdentifierNonCompliant = actualResultsWithValueFail.ToList();
                    }
                    else
                    {
                        // Within one group the compliant list is a union and the non-compliant
                        // list an intersection. A device is compliant for the group if it passed
                        // any property, and non-compliant only if it failed every one. Example:
                        // property 1 passes {1,2} and fails {3,4}; property 2 passes {3} and fails
                        // {1,4}. The group is compliant for {1,2,3} and non-compliant for {4}.
                        conformityPropertyGroupJson.DevicesIdentifierCompliant = conformityPropertyGroupJson.DevicesIdentifierCompliant.Union(actualResultsWithValue).ToList();
                        conformityPropertyGroupJson.DevicesIdentifierNonCompliant = conformityPropertyGroupJson.DevicesIdentifierNonCompliant.Intersect(actualResultsWithValueFail).ToList();
                    }
                    // Chart data is built from the results already fetched. TemplateId is set here
                    // because the helper is never given the template.
                    var conformityPropertyResultJson = GetConformityPropertyResultFromDevicesResult(actualResults, property);
                    conformityPropertyResultJson.TemplateId = template.Id;
                    conformityPropertyGroupJson.GroupProperties.Add(conformityPropertyResultJson);
                    firstRun = false;
                }
                conformityPropertyTemplateJson.TemplateGroups.Add(conformityPropertyGroupJson);
            }
            return new JsonNetResult(conformityPropertyTemplateJson);
        }

        /// <summary>
        /// Function to get the page of conformity details
        /// </summary>
        /// <param name="conformityId">Conformity Template Id</param>
        /// <returns>Page</returns>
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public ActionResult ConformityDetails(int conformityId)
        {
            // The user's full name goes to the view through ViewData. The model passed to the
            // partial is only the template id.
            ViewData["user"] = LoggedUser.Fullname;
            return PartialView(conformityId);
        }

        /// <summary>
        /// Function to update the state of the conformity template (Active or Inactive)
        /// </summary>
        /// <param name="Id">Conformity Template Id</param>
        /// <param name="enabled">New state of the template</param>
        /// <returns>Json</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult ToggleTemplateState(int Id, bool enabled)
        {
            // Disabled is stored as the inverse of enabled. The refresh is attached to
            // TransactionCommitted, so recalculation starts only once the new state is committed.
            // The context is still disposed when the method returns from inside the using.
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoConformity = context.Create<DaoConformity>();
                var template = daoConformity.Get(Id);
                template.Disabled = !enabled;
                daoConformity.Update(template);
                context.Transaction.TransactionCommitted += () => _asyncEngine.RefreshConformity(template.Id);
                return Json(new
                {
                    success = true
                }, JsonRequestBehavior.AllowGet);
            }

        }
        /// <summary>
        /// Function to get the conformity property result from de devices results
        /// </summary>
        /// <param name="results">device results list</param>
        /// <param name="prop">Conformity property</param>
        /// <returns>Device json</returns>
        private JsonConformityTemplatePropertyResult GetConformityPropertyResultFromDevicesResult(IList<PropertyResult> results, ConformityPropertyPoco prop)
        {
            var propertyResultJson = new JsonConformityTemplatePropertyResult();
            // DescriptionString holds a localization key, not translated text.
            propertyResultJson.DescriptionString = GetDescriptionFromConformityProperty(prop);  // add property description
            propertyResultJson.PropertyId = prop.Id;
            propertyResultJson.DevicesResult = new List<JsonConformityTemplatePropertyDetailResult>();
            // Only this property's rows are used. Rows with a null Result are dropped by both
            // filters below. The remaining rows are grouped by their raw Value string, so each
            // distinct observed value becomes one candidate chart slice.
            var actual_results_grouped = results.Where(x => x.PropertyId == prop.Id);
            var results_with_value_true = actual_results_grouped.Where(x => x.Result != null && x.Result.Value).GroupBy(x => x.Value);
            var results_with_value_false = actual_results_grouped.Where(x => x.Result != null && x.Result.Value == false).GroupBy(x => x.Value);
            // The compliant pass runs first from index 0 and returns the next free index, and the
            // non-compliant pass continues from it. Both passes therefore share one limit of six
            // named slices. Example: with 4 compliant values and 5 non-compliant values, there are
            // 4 + 2 named slices, and the other 3 non-compliant values fold into one "others"
            // slice.
            var index = FormatChartDataForConformityDetails(prop, results_with_value_true, propertyResultJson.DevicesResult, compliant: true, 0);
            FormatChartDataForConformityDetails(prop, results_with_value_false, propertyResultJson.DevicesResult, compliant: false, index);
            // The final order compares the display labels as strings, in descending order. It does
            // not sort by device count.
            propertyResultJson.DevicesResult = propertyResultJson.DevicesResult.OrderByDescending(x => x.ConformityDeviceResult).ToList();
            return propertyResultJson;
        }
        /// <summary>
        /// Function to convert dao database results to the format that charts understands
        /// </summary>
        /// <param name="property">property poco to understand the property type and domain</param>
        /// <param name="resultsWithValue">list of grouped results (result received in) by value attribute</param>
        /// <param name="devicesResult">list of results that were modified/added</param>
        /// <param name="compliant">result of the value compliance</param>
        /// <param name="propertyIndex">index of the current result (7th + will be grouped as "Others")</param>
        /// <returns>The next index to insert</returns>
        private int FormatChartDataForConformityDetails(ConformityPropertyPoco property, IEnumerable<IGrouping<string, PropertyResult>> resultsWithValue,
                                                        List<JsonConformityTemplatePropertyDetailResult> devicesResult, bool compliant, int propertyIndex)
        {
            // Named slices are capped at six. The cap is counted against propertyIndex, which the
            // caller passes in and carries over between calls.
            var indexMaxResults = 6;
            var others = new JsonConformityTemplatePropertyDetailResult();
            int groupsCount = 0;
            //need to sort bring most numerous group result to first index
            var resultsWithValueOrdered = resultsWithValue.OrderByDescending(x => x.Count());
            // Groups are visited largest first, so the most common values get the named slices and
            // the smaller ones end up in "others".
            foreach (var deviceResultGrouped in resultsWithValueOrdered)
            {
                if (propertyIndex < indexMaxResults)
                {
                    // Labels are formatted text, so different raw values can share a label. For
                    // example, every compliant value of a non-string inventory property formats to
                    // the same true label. The lookup below merges such groups into one slice.
                    var detailValue = FormatDeviceResult(property, deviceResultGrouped.Key, compliant);
                    // The lookup searches the whole list, including slices added by an earlier
                    // call with the other compliant flag. When it matches one of those, the slice
                    // keeps its original Compliant value.
                    var sameResultGroup = devicesResult.FirstOrDefault(x => x.ConformityDeviceResult == detailValue);
                    //check if a result group with the same value already exists - sum to it
                    if (sameResultGroup == null)
                    {
                        sameResultGroup = new JsonConformityTemplatePropertyDetailResult();
                        sameResultGroup.ConformityDeviceNumber = deviceResultGrouped.Count();
                        sameResultGroup.DevicesIdentifier.AddRange(deviceResultGrouped.AsEnumerable().Select(x => x.AgentId));
                        sameResultGroup.Compliant = compliant;
                        sameResultGroup.ConformityDeviceResult = detailValue;
                        devicesResult.Add(sameResultGroup);
                        // The index grows only when a new slice is added. Merging into an existing
                        // slice does not use up one of the six places.
                        propertyIndex++;
                    }
                    else
                    {
                        sameResultGroup.ConformityDeviceNumber = sameResultGroup.ConformityDeviceNumber + deviceResultGrouped.Count();
                        sameResultGroup.DevicesIdentifier.AddRange(deviceResultGrouped.AsEnumerable().Select(x => x.AgentId));
                    }
                }
                else
                {
                    //everything beyond the max result groups feeds the others result inside graph and table
                    others.ConformityDeviceNumber = others.ConformityDeviceNumber + deviceResultGrouped.Count();
                    others.DevicesIdentifier.AddRange(deviceResultGrouped.AsEnumerable().Select(x => x.AgentId));
                    others.Compliant = compliant;
                    // groupsCount counts the value groups folded into "others". It is the number
                    // shown in that slice's label.
                    groupsCount++;
                }

            }

            //add/update others result group if we reached the max result groups and if there is a different result
            if (others != null && others.ConformityDeviceNumber > 0)
            {
                // The label is the folded group count followed by the localized word, so 3 folded
                // groups give "3 " and then the text. Each call that folded any devices adds its
                // own "others" slice, so there can be one per compliant flag.
                var otherWord = compliant ? Localization.Instance["Conformity_Conform_Others"] : Localization.Instance["Conformity_NonConform_Others"];
                others.ConformityDeviceResult = string.Format("{0} {1}", groupsCount, otherWord);
                devicesResult.Add(others);
            }

            // Returned so that the next call keeps counting from where this one stopped.
            return propertyIndex;
        }
        /// <summary>
        /// Function to get the property full description
        /// </summary>
        /// <param name="property">conformity property poco</param>
        /// <returns>Description text</returns>
        private string GetDescriptionFromConformityProperty(ConformityPropertyPoco property)
        {
            // The method returns a localization key, not text. A missing key is only logged, and
            // the key (or null) is still returned, so callers must handle keys that have no
            // translation.
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            string descriptionKey = null;

            switch (property.PropertyType)
            {
                case ConformityPropertyType.Group:
                    descriptionKey = "QueryConformityGroups_Description";
                    break;
                case ConformityPropertyType.CustomField:
                    descriptionKey = "Custom_Field_Description";
                    break;
                case ConformityPropertyType.MonitoringTask:
                    descriptionKey = "QueryConformityMonitoringRules_Description";
                    break;
                case ConformityPropertyType.UpdateHistoryEntryPoco:
                    // The regex splits Type at its first dot into a type part and a name part.
                    // Example: "UpdateHistoryEntryPoco.Title" gives
                    // "Conformity_PatchManagement_InstalledUpdates_Title_Description". If the type
                    // part differs or there is no dot, no key is set, and null is returned after
                    // the warning.
                    var patchManagementRegex = new Regex("^(?<type>[^\\.]+)\\.(?<name>.*)$");
                    var patchManagementMatch = patchManagementRegex.Match(property.Type);
                    if (patchManagementMatch.Success
                            && "UpdateHistoryEntryPoco" == patchManagementMatch.Groups["type"].Value)
                    {
                        descriptionKey = "Conformity_PatchManagement_InstalledUpdates_" + patchManagementMatch.Groups["name"].Value + "_Description";
                    }
                    break;

                default:
                    //kbArticle.ComplianceChecker.Patching.KBArticleInstalled;100000
                    string[] _descriptionSplit = property.Type.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    //kbArticle.ComplianceChecker.Patching.KBArticleInstalled
                    if (_descriptionSplit != null && _descriptionSplit.Length > 0)
                    {
                        // This branch is reached only when Type has a non-empty part before ";".
                        // The first part becomes the base key. Example: "AgentPoco.Domain;x" gives
                        // "AgentPoco.Domain" with table name "AgentPoco". Replacing "AgentPoco."
                        // gives "QueryConformityDomain", and the suffix makes
                        // "QueryConformityDomain_Description".
                        descriptionKey = property.Type.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries)[0];

                        //GroupPoco.Id
                        string tableName = property.Type.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0];
                        descriptionKey = descriptionKey.Replace(tableName + ".", "QueryConformity");
                        // Any dots left after the table prefix become "_", or "_Total" for
                        // MagicComputerField properties. Example: "InventoryPoco.BiosPoco.Version"
                        // becomes "QueryConformityBiosPoco.Version" and then
                        // "QueryConformityBiosPoco_Version". For a MagicComputerField property it
                        // becomes "QueryConformityBiosPoco_TotalVersion".
                        descriptionKey = descriptionKey.Replace(".", (ConformityPropertyType.MagicComputerField == property.PropertyType ? "_Total" : "_"));
                        descriptionKey += "_Description";
                    }
                    break;
            }
            // A null key is reported without calling Contains. The warning names the key and the
            // property's Type so the missing entry can be traced.
            if (descriptionKey == null || !Localization.Instance.Contains(descriptionKey))
            {
                Logger.GetLogger(this).Warn("The localization key '" + descriptionKey + "' does not exist for property : " + property.Type);
            }
            return descriptionKey;
        }
        /// <summary>
        /// Function to format the result value - adding unit type, converting boolean to localization or others needs
        /// </summary>
        /// <param name="property">property poco to know the value's unit type</param>
        /// <param name="currentResult">current string value to format</param>
        /// <param name="compliant">compliance property value</param>
        /// <returns>Formatted string</returns>
        private string FormatDeviceResult(ConformityPropertyPoco property, string currentResult, bool compliant)
        {
            // The label starts as the raw value. Only the unit rules and the property-type rules
            // below change it.
            var formattedResult = currentResult;
            var formattedUnit = String.Empty;
            // A unit label is chosen only for the byte-size unit types. Any other unit type leaves
            // formattedUnit empty and sends the value through the property-type rules instead.
            switch (property.UnitType)
            {
                case ConformityUnitType.Bytes:
                    formattedUnit = Localization.Instance["Common_Unit_Bytes"];
                    break;
                case ConformityUnitType.KB:
                    formattedUnit = Localization.Instance["Common_Unit_KB"];
                    break;
                case ConformityUnitType.MB:
                    formattedUnit = Localization.Instance["Common_Unit_MB"];
                    break;
                case ConformityUnitType.GB:
                    formattedUnit = Localization.Instance["Common_Unit_GB"];
                    break;
                case ConformityUnitType.TB:
                    formattedUnit = Localization.Instance["Common_Unit_TB"];
                    break;
            }

            if (!string.IsNullOrEmpty(formattedUnit))
            {
                // The value is parsed with the invariant culture. A value that does not parse as a
                // decimal is shown unchanged and without a unit.
                if (ManagerCommon.TryCast(typeof(decimal), currentResult, out object result, CultureInfo.InvariantCulture))
                {
                    decimal value = (decimal)result;

                    // Each step divides by 1024 and rounds to two decimals. Steps run while the
                    // counter, starting at 2, stays below the unit type's integer value, so a
                    // positive value is divided (int)UnitType - 2 times, or fewer if rounding
                    // reaches zero. Zero or negative values stop at once. Example with two steps:
                    // 5242880 becomes 5120, then 5.
                    for (int total = 2; ((value / 1024) > 0 && total < (int)property.UnitType); total++, value = Math.Round(100 * value / 1024) / 100)
                    {
                    }

                    // The number is printed with decimal.ToString, which uses the current thread
                    // culture, not the invariant culture used for parsing.
                    formattedResult = value.ToString() + " " + formattedUnit;
                }
            }
            else
            {
                // Without a unit, the label depends on the property kind. Kinds not listed here
                // keep the raw value.
                switch (property.PropertyType)
                {
                    case ConformityPropertyType.Inventory:
                        //empty value string
                        bool isEmpty = property.ValueType == ConformityValueType.String && string.IsNullOrWhiteSpace(currentResult);
                        // For Inventory properties with a non-string value type, the label always
                        // ends up as the localized true or false for the compliant flag. String
                        // values stay raw unless they are blank, in which case they show the
                        // not-found text.
                        if ((!compliant && property.ValueType != ConformityValueType.String) || (isEmpty))
                        {
                            formattedResult = Localization.Instance["condition_list_item_not_found"];
                        }
                        if (property.ValueType != ConformityValueType.String)
                        {
                            formattedResult = compliant ? Localization.Instance["Common_True"] : Localization.Instance["Common_False"];
                        }
                        break;
                    //group,
                    case ConformityPropertyType.Group:
                        // A blank group value is shown with the unassigned label.
                        if (string.IsNullOrWhiteSpace(formattedResult))
                        {
                            formattedResult = Localization.Instance["GroupsController_Unassigned"];
                        }
                        break;
                    //Monitoring task
                    case ConformityPropertyType.MonitoringTask:
                        // Monitoring rules show only pass or fail, never the raw value.
                        formattedResult = compliant ? Localization.Instance["Common_True"] : Localization.Instance["Common_False"];
                        break;
                    case ConformityPropertyType.SecurityProduct:
                        // Security product states that start with WSC_SECURITY_PROVIDER_HEALTH_
                        // are shown without that prefix. A blank state shows the not-found text.
                        if (currentResult != null && currentResult.StartsWith("WSC_SECURITY_PROVIDER_HEALTH_"))
                        {
                            formattedResult = currentResult.Replace("WSC_SECURITY_PROVIDER_HEALTH_", "");
                        }
                        else if (string.IsNullOrWhiteSpace(formattedResult))
                        {
                            formattedResult = Localization.Instance["condition_list_item_not_found"];
                        }
                        break;
                }
            }
            // Final fallback for every branch. Null and whitespace-only labels get separate
            // localized texts, so no chart slice is left without a name.
            if (formattedResult == null)
            {
                formattedResult = Localization.Instance["GroupsDynamic_NullValue"];
            }
            else if (formattedResult.Trim() == string.Empty)
            {
                formattedResult = Localization.Instance["GroupsDynamic_EmptyValue"];
            }

            return formattedResult;
        }
        /// <summary>
        /// Function to get the property results painel conformity data
        /// </summary>
        /// <param name="propertyId">Conformity Property Id</param>
        /// <returns>Json</returns>
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public JsonResult GetJsonValueForProperty(int propertyId)
        {
            ConformityPropertyPocoJson conformityProperty = null;
            // The conversion runs inside the using block so that the custom-field name lookup in
            // the private overload can use the same context.
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoConformityProperty = context.Create<DaoConformityProperty>();
                conformityProperty = GetJsonValueForProperty(daoConformityProperty.Get(propertyId), context);
            }
            return Json(conformityProperty, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Function to select the devices of a template given the compliant flag
        /// </summary>
        /// <param name="Id">Template Id</param>
        /// <param name="compliant">Filter devices: True compliant devices, False non compliant devices, no flag mean all devices</param>
        /// <returns>Json</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public JsonResult SelectDevicesBasedOnComplianceTemplate(int Id, bool? compliant)
        {
            Transaction.IsReadOnly = true;
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoConformity = context.Create<DaoConformity>();
                var daoAgent = context.Create<DaoAgent>();
                var daoGroup = context.Create<DaoGroupManual>();
                var template = daoConformity.Get(Id);
                var userScope = daoGroup.GetUserScope(LoggedUser);
                //allDevicesResults
                var listOfResults = _conformityEngine.GetComplianceResult(template, userScope);
                var listOfAgents = new List<ConformityAgentDetailPoco>();
                if (compliant != null)
                {
                    if ((bool)compliant == true)
                    {
                        listOfResults = listOfResults.Where(x => x.Result != null && x.Result.Value == true).ToList();
                    }
                    else
                    {
                        listOfResults = listOfResults.Where(x => x.Result != null && x.Result.Value == false).ToList();
                    }
                }

                foreach (var device in listOfResults.Select(x => x.AgentId))
                {
                    // Each agent id is looked up on its own. Ids with no matching agent give null,
                    // which is skipped when the selection is rebuilt.
                    var agent = daoAgent.GetConformityAgentLight(device);
                    listOfAgents.Add(agent);
                }
                // The session selection is replaced, in the same way as in
                // LoadDevicesOnDevicesList.
                DataSession.ClearSelectedAgents();
                var enrolledAgents = listOfAgents.Where(x => x != null);

                foreach (var selectedAgent in enrolledAgents)
                {
                    DataSession.AddSelectedAgent(selectedAgent.AgentIdentifier);
                }
                // enrolledAgentsCount counts every lookup, null ones included, so it can be larger
                // than the number of agents actually selected.
                return Json(new { success = true, enrolledAgentsCount = listOfAgents.Count }, JsonRequestBehavior.AllowGet);
            }

        }
        /// <summary>
        /// Load conformity template details
        /// </summary>
        /// <param name="templateId">Template id</param>
        /// <returns>Partial view</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public ActionResult ConformityContent(int? templateId = null, bool viewOnly = false, int? agentId = null)
        {
            // Editing (viewOnly false) requires the manage role even though the attribute also
            // admits viewers. Without that role the method throws.
            if (!viewOnly)
            {
                if (LoggedUser.Roles.All(x => x.Name != "conformity_right_manage"))
                {
                    throw new Exception("This user doesn't have enough right to edit conformity rules");
                }
            }

            Transaction.IsReadOnly = true;
            ConformityTemplatePoco template = null;

            // A null, zero or negative id leaves template null. ConformityViewMenu turns that into
            // an empty menu unless an agent id is given.
            if (templateId != null && templateId > 0)
            {
                template = daoFactory.CreateDaoConformity(Transaction).Get((int)templateId);
            }

            var conformityContent = this.ConformityViewMenu(template, agentId);
            // An agent id forces view-only mode and the single-device layout, whatever viewOnly
            // says.
            conformityContent.ViewOnly = viewOnly || agentId != null;
            conformityContent.ViewSingle = agentId != null;
            // The view receives localization keys for relative date ranges.
            conformityContent.RelativeDateTimeTranslation = GetRelativeDateTimeTranslation();
            return PartialView(conformityContent);
        }
        #endregion

        #region rule menu view
        /// <summary>
        /// Load wizard data for adding conditions
        /// </summary>
        /// <returns>JsonWizard properties</returns>
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult LoadPropertyWizard()
        {
            // Title is a localization key. The preview endpoint and the inventory conditions page
            // both come from the automatic-policy wizard.
            var wizard = new JsonWizard();
            wizard.Title = "Automatic_Policy_Condition_Title";
            wizard.PreviewBuilderUrl = "/automaticPolicies/GenerateDescriptionFromConditionWizard";

            //wizard pages

            wizard.Page = Miletia.Web.Manager.ControllersUtils.AutomaticPolicyControllerUtils.WizardPageConditionsInventory(true);
            return Json(wizard, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Load select values needed for some compliance rules (Custom Fields)
        /// Doing this way, because some rules use dynamic lists of information, which cannot be put in the wizard
        /// </summary>
        /// <returns>JsonWizard properties</returns>
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult LoadSelectValuesForCompliance(string value)
        {
            // A blank value is rejected before the transaction is set. An unknown value throws an
            // ArgumentException from the switch.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentNullException("value");
            }

            var resultDictionay = new List<SelectListWizardItem>();

            Transaction.IsReadOnly = true;
            CustomFieldType type;
            //custom field type
            switch (value)
            {
                case "Custom_Field_Compliance_Text":
                    type = CustomFieldType.Text;
                    break;
                case "Custom_Field_Compliance_Number":
                    type = CustomFieldType.Number;
                    break;
                case "Custom_Field_Compliance_Date":
                    type = CustomFieldType.Date;
                    break;
                case "Custom_Field_Compliance_File":
                    type = CustomFieldType.File;
                    break;
                case "Custom_Field_Compliance_Bool":
                    type = CustomFieldType.Bool;
                    break;
                case "Custom_Field_Compliance_Email":
                    type = CustomFieldType.Email;
                    break;
                default:
                    throw new ArgumentException("Unknown custom field type: " + value, "value");
            }

            // Each custom field of that type becomes an option whose Value is its id as text. The
            // options are sorted by name before being returned.
            foreach (var customField in daoFactory.Create<DaoCustomField>(Transaction).GetAllCustomFieldFromType(type))
            {
                resultDictionay.Add(new SelectListWizardItem() { Text = customField.CustomFieldName, Value = customField.Id.ToString(), Description = customField.Description });
            }

            return Json(resultDictionay.OrderBy(x => x.Text), JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Get conformity template page
        /// </summary>
        /// <returns>Partial page</returns>
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public ActionResult ConformityForm(int conformityId = 0)
        {
            //Check manage permissions
            if (LoggedUser.Roles.All(x => x.Name != "conformity_right_manage"))
            {
                throw new Exception("This user doesn't have enough right to edit conformity rules");
            }

            // This is the same manage-role check as in ConformityContent. When no template is
            // found for conformityId, including the default 0, Name and Description stay null and
            // no condition items are loaded, which gives a blank form.
            var formInformation = new JsonRuleEditionModel();
            using (DaoContext context = DaoContext.Create(true))
            {
                var template = daoFactory.CreateDaoConformity(Transaction).Get(conformityId);
                formInformation.Id = conformityId;
                formInformation.Name = template?.Name;
                formInformation.Description = template?.Description;
                //for old versions - property group was not used - detected by zero (not even list.count = 0)
                bool propertyGroupFixed = template?.Properties?.Count > 0 ? template.Properties[0].PropertyGroupId == 0 : false;
                //format card for adding-removing properties
                formInformation.ConditionsList = new ListOfItemsForRuleEditionModel("/Conformity/LoadPropertyWizard", "PropertyListForConformity");
                // The labels are stored as resolved text, not keys. The list opens its wizard from
                // LoadPropertyWizard under the name "PropertyListForConformity".
                formInformation.ConditionsList.ButtonLocalization = Localization.Instance["Conformity_Form_rulesList_AddRule"];
                formInformation.ConditionsList.TitleLocalization = Localization.Instance["Conformity_Form_Properties_Title"];
                formInformation.ConditionsList.DescriptionLocalization = Localization.Instance["Conformity_Form_Properties_Description1"];
                formInformation.ConditionsList.DescriptionExtraInfos.Add(Localization.Instance["Conformity_Form_Properties_Description2"]);
                formInformation.ConditionsList.TitleListLocalization = Localization.Instance["Conformity_Form_Properties_List"];

                formInformation.ConditionsList.GroupButtonLocalization = Localization.Instance["Conformity_Form_rulesList_AddRuleGroup"];
                formInformation.ConditionsList.OrInsideGroup = false;

                if (template != null)
                {
                    JsonRuleFormResultContent conditionFormResult = null;

                    //for edit template conformity
                    conditionFormResult = Miletia.Web.Manager.ControllersUtils.ConformityControllerUtils.EditionGetPropertiesData(template, context, LoggedUser);
                    // When the first property has PropertyGroupId 0 (propertyGroupFixed), the
                    // loaded content items get the group ids 1, 2, 3 in order, so each condition
                    // appears as its own group. Otherwise the ids from EditionGetPropertiesData
                    // are kept.
                    int index = 1;
                    //for un-fixed version - groups must be separated
                    if (propertyGroupFixed)
                    {
                        foreach (var item in conditionFormResult.ListOfContents)
                        {
                            item.conditionGroupId = index;
                            index++;
                        }
                    }
                    formInformation.ConditionsList.ItemsList = conditionFormResult;
                }

            }

            return PartialView(formInformation);
        }

        /// <summary>
        /// Returns localization keys, not text, in the fixed order written here.
        /// </summary>
        private List<string> GetRelativeDateTimeTranslation()
        {
            return new List<string>()
            {
                "CustomDevicesListPanel_AddFilter_DynamicToday",
                "CustomDevicesListPanel_AddFilter_Dynamic24Hours",
                "CustomDevicesListPanel_AddFilter_Dynamic48Hours",
                "CustomDevicesListPanel_AddFilter_Dynamic72Hours",
                "CustomDevicesListPanel_AddFilter_Dynamic1Week",
                "CustomDevicesListPanel_AddFilter_Dynamic2Weeks",
                "CustomDevicesListPanel_AddFilter_Dynamic1Month",
                "CustomDevicesListPanel_AddFilter_Dynamic1Year"
            };
        }

        #endregion
        #region conformity properties and results
        /// <summary>
        /// Get conformity results for a property
        /// </summary>
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [HttpGet]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public ActionResult GetConformityResultForProperty(int propertyId, int agent = -1)
        {
            Transaction.IsReadOnly = true;
            var userScope = daoFactory.CreateDaoGroupManual(Transaction).GetUserScope(LoggedUser);
            // agent -1, the default, reads results for every device in scope. Any other value asks
            // for that one agent's results.
            var propertyResults = agent == -1 ? _conformityDataManager.GetPropertyResults(propertyId, userScope) : _conformityDataManager.GetPropertyResults(propertyId, userScope, agent);
            var conformityWindowProperty = new JsonConformityPropertyDeviceResult
            {
                AgentsWithPropertySuccess = propertyResults.Where(x => x.Result != null && x.Result.Value).Select(x => x.AgentId).ToList(),
                AgentsWithPropertyFailure = propertyResults.Where(x => x.Result != null && x.Result.Value == false).Select(x => x.AgentId).ToList()
            };
            // Template id and name are attached only when the agent id is positive.
            if (agent > 0)
            {
                var template = daoFactory.CreateDaoConformity(Transaction).GetTemplateFromProperty(propertyId);
                if (template != null)
                {
                    conformityWindowProperty.TemplateId = template.Id;
                    conformityWindowProperty.TemplateName = template.Name;
                }
            }
            var devicesSuccess = conformityWindowProperty.AgentsWithPropertySuccess.Count;
            var devicesFailure = conformityWindowProperty.AgentsWithPropertyFailure.Count;
            var devices = devicesSuccess + devicesFailure;
            conformityWindowProperty.PropertyId = propertyId;
            // The figure is the floored percentage of evaluated devices that passed; rows with a
            // null Result are not counted. Example: 2 passed out of 3 gives 66. 1 out of 300 gives
            // 0, which the next check raises to 1, so any success is never shown as 0.
            conformityWindowProperty.MeanResult = devices == 0 ? 0 : Math.Floor((devicesSuccess / (double)devices) * 100);
            if (conformityWindowProperty.MeanResult == 0 && devicesSuccess > 0)
            {
                conformityWindowProperty.MeanResult = 1;
            }
            return Json(conformityWindowProperty, JsonRequestBehavior.AllowGet);
        }


        #endregion

        #region conformity edit

        /// <summary>
        /// Saves current conformity
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult SaveCurrentConformity(string data)
        {
            string result = "OK";
            // data is the form serialized as JSON. A missing name or an empty rule list throws a
            // LocalizedException before any transaction is opened.
            JsonRuleFormResult jsonFormJs = new JavaScriptSerializer().Deserialize<JsonRuleFormResult>(data);
            if (string.IsNullOrWhiteSpace(jsonFormJs.Name))
            {
                throw new LocalizedException("Conformity_Form_Name_Validator");
            }
            if (jsonFormJs.DataJson.Count == 0)
            {
                throw new LocalizedException("Conformity_Form_rulesList_OneRule");
            }

            using (DaoContext context = DaoContext.CreateWithInterceptor(false))
            {
                // The query-builder interceptor action is registered on the transaction before any
                // DAO work starts on it.
                IInterceptorAction saveConformityQueryBuilderInterceptorAction = new QueryBuilderInterceptorAction(
                    "SaveCompliance",
                    QueryBuilderConformity.ConformityColumns,
                    this._asyncEngine);

                context.Transaction.Interceptor.AddInterceptorAction(saveConformityQueryBuilderInterceptorAction);

                var daoConformity = context.Create<DaoConformity>();
                // A positive Id edits the stored template. Otherwise a new template is created
                // carrying the submitted Id.
                var template = (jsonFormJs.Id > 0 ? daoConformity.Get(jsonFormJs.Id) : new ConformityTemplatePoco { Id = jsonFormJs.Id });
                template.Name = jsonFormJs.Name;
                template.Description = jsonFormJs.Description;
                IList<ConformityPropertyPoco> results = new List<ConformityPropertyPoco>();
                int groupId = 0;
                foreach (var item in jsonFormJs.DataJson)
                {
                    // groupId is incremented before the call, so rule groups are numbered 1, 2, 3
                    // in submission order. AddGroupProperties collects the new property objects
                    // into results.
                    Miletia.Web.Manager.ControllersUtils.ConformityControllerUtils.AddGroupProperties(template, item, context, ++groupId, LoggedUser, results);
                }

                //now we clear the values, so the current ones can be set
                template.Properties.Clear();
                // The collection is refilled only after every group has been processed. It ends up
                // holding exactly the properties built from this submission.
                foreach (var item in results)
                {
                    template.Properties.Add(item);
                }

                // ComplianceInterceptorAction receives template.Id as it is before SaveOrUpdate.
                // The committed handler reads template.Id only when it runs after commit.
                IInterceptorAction interceptorAction = new ComplianceInterceptorAction("SaveCompliance", template.Id);
                context.Transaction.Interceptor.AddInterceptorAction(interceptorAction);
                context.Transaction.TransactionCommitted += () => _asyncEngine.RefreshConformity(template.Id);
                daoConformity.SaveOrUpdate(template);
            }

            // result is always "OK". Failures reach the client as exceptions.
            return Json(result);
        }
        /// <summary>
        /// update computers in scope for a given template id
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult UpdateConformityTemplateScope(int id, string[] listOfGroups)
        {
            using (var context = DaoContext.CreateWithInterceptor(false))
            {
                //overwrite for manual scope
                QueryBuilderInterceptorAction interceptorAction = new QueryBuilderInterceptorAction(
                       "UpdateComplianceScope",
                        QueryBuilderConformity.ConformityColumns,
                        this._asyncEngine);
                context.Transaction.Interceptor.AddInterceptorAction(interceptorAction);

                var daoGroup = context.Create<DaoGroupManual>();
                var daoConformity = context.Create<DaoConformity>();
                var template = daoConformity.Get(id);
                var groupsGranted = new List<GroupManual>();
                // listOfGroups holds group identifiers from the form, and GetGroupsGranted fills
                // groupsGranted from them. A null or empty list leaves groupsGranted empty, which
                // clears the scope below.
                if (listOfGroups != null && listOfGroups.Length > 0)
                {
                    daoGroup.GetGroupsGranted(listOfGroups, groupsGranted);
                }


                //validates if the new scope contains a group without enough permission in case user is not super admin or all group assigned
                if (ManagerCommon.IsNotSuperAdminAndNotAllGroupAssigned(LoggedUser))
                {
                    //If the groups list contains only one element and this element is the all groups, need to replace with the user groups that he can see
                    //this condition is necessary because the all groups is the default element inside the rule scope form
                    if (groupsGranted.Count == 1 && groupsGranted[0].Name == AllGroupsName)
                    {
                        groupsGranted = LoggedUser.GroupsGranted.ToList();
                    }

                    // Every requested group, and every group already on the template, must be
                    // granted to the user. Either failure stops the whole update.
                    if (groupsGranted.Any(x => !ManagerCommon.IsGranted(LoggedUser.GroupsGranted, x)))
                    {
                        throw new LocalizedException("Conformity_Error_UserNotAllowedEditScope");
                    }
                    if (template.GroupsGranted?.Any(x => !ManagerCommon.IsGranted(LoggedUser.GroupsGranted, x)) == true)
                    {
                        throw new LocalizedException("Conformity_Error_UserNotAllowedEditScope");
                    }
                }
                // old scope to check which agents should be added/removed
                IList<GroupManual> oldGroups = template.GroupsGranted == null ? new List<GroupManual>() : template.GroupsGranted.ToList();
                // An old "all groups" scope is expanded to the root groups so it can be compared
                // with the new scope. For a limited user, the old scope is cut to their granted
                // groups, so groups outside their reach are never treated as leaving.
                if (oldGroups.Count == 1 && oldGroups[0].Name == AllGroupsName)
                {
                    oldGroups = daoGroup.GetAllRootGroups(true);
                }
                else if (!ManagerCommon.IsSuperAdmin(LoggedUser) && !ManagerCommon.hasAllGroupRights(LoggedUser))
                {
                    oldGroups = oldGroups.Where(x => ManagerCommon.IsGranted(LoggedUser.GroupsGranted, x)).ToList();
                }


                // A non-empty new scope goes through the add/remove diff. An empty one clears
                // GroupsGranted and, after commit, starts a background thread that removes the
                // template's results.
                if (groupsGranted.Count > 0)
                {
                    var daoAgent = context.Create<DaoAgent>();
                    SetNewConformityScope(daoGroup, daoAgent, groupsGranted, oldGroups, template);
                }
                else
                {
                    template.GroupsGranted?.Clear();
                    Transaction.TransactionCommitted += () => ThreadManager.CreateThread<int[]>(_conformityEngine.RemoveTemplates, "ComplianceComputing_RemoveTemplateResults", true).Start(new int[] { template.Id }, true);
                }
                // The response lists the template's groups after the change. The all-groups root
                // is shown under a localized label.
                return Json(new { id = id, GroupsGranted = template.GroupsGranted.Select(group => new { id = group.Id, desc = group.Name == AllGroupsName ? Localization.Instance["GroupsController_all_groups"] : group.Name }) });
            }
        }

        /// <summary>
        /// Function to update the scope based on wich agent is added and removed, sets the scope to template poco
        /// </summary>
        /// <param name="daoAgent">dao to search for the agents</param>
        /// <param name="groups">Current conformity template scope</param>
        /// <param name="oldGroups">Current conformity template old scope</param>
        /// <param name="template">The template conformity to be saved</param>
        private void SetNewConformityScope(DaoGroupManual daoGroup, DaoAgent daoAgent, IList<GroupManual> groups, IList<GroupManual> oldGroups, ConformityTemplatePoco template)
        {
            //Reason to do a difference and intersect with groups, because first model removes the groups, so we need the groups not included inside the scope - causing a problem
            IList<GroupManual> agentsToBeRemoved;
            // Both lists hold groups. agentsToBeRemoved holds groups leaving the scope, and
            // allAgentsToBeRemoved holds groups entering it.
            IList<GroupManual> allAgentsToBeRemoved;
            // Choosing only "all groups" leaves nothing by group and adds every group not in the
            // old scope. A limited user whose template already has a scope also has the new scope
            // cut to their granted groups. Example: old {A,B} and new {B,C} give leaving {A} and
            // entering {C}.
            if (groups.Count == 1 && groups[0].Name == AllGroupsName)
            {
                agentsToBeRemoved = new List<GroupManual>();
                allAgentsToBeRemoved = groups.Except(oldGroups).ToList();
            }
            else if (!ManagerCommon.IsSuperAdmin(LoggedUser)
                && !ManagerCommon.hasAllGroupRights(LoggedUser)
                && template.GroupsGranted != null)
            {
                var managerScope = groups.Where(x => ManagerCommon.IsGranted(LoggedUser.GroupsGranted, x)).ToList();
                agentsToBeRemoved = oldGroups.Except(groups).ToList();
                groups = groups.Intersect(managerScope).ToList();
                allAgentsToBeRemoved = groups.Except(oldGroups).ToList();
            }
            else
            {
                agentsToBeRemoved = oldGroups.Except(groups).ToList();
                allAgentsToBeRemoved = groups.Except(oldGroups).ToList();
            }

            // Agents to add are those enrolled in entering groups. Agents to remove are those in
            // leaving groups, enrolled or not, plus non-enrolled agents of entering groups, minus
            // any agent being added. Android agents are left out according to
            // ExcludeAndroidAgents.
            var agentsToAdd = daoAgent.GetEnrolledInGroups(allAgentsToBeRemoved, false, ExcludeAndroidAgents);
            var agentsNotEnrollAndInGroup = daoAgent.GetNotEnrolledInGroups(allAgentsToBeRemoved, false, ExcludeAndroidAgents);
            var agentsEnrolledInRemovedGroups = daoAgent.GetEnrolledInGroups(agentsToBeRemoved, false, ExcludeAndroidAgents);
            var agentsNotEnrollInRemovedGroups = daoAgent.GetNotEnrolledInGroups(agentsToBeRemoved, false, ExcludeAndroidAgents);
            var agentsToRemove = agentsEnrolledInRemovedGroups
                                    .Union(agentsNotEnrollInRemovedGroups)
                                    .Union(agentsNotEnrollAndInGroup) // if agent has scope for this group (YES is_enrolled = FALSE YES scope) and was removed from the desired scope (NO is_enrolled = FALSE NO scope), then remove.
                                    .Except(agentsToAdd) // remove agents that already have the desired value
                                    .ToList();

            // GroupsGranted is replaced even when no agent changes. The change is carried by the
            // caller's transaction.
            template.GroupsGranted = groups;
            // With no agent to add or remove, only a plain refresh runs after commit. Otherwise,
            // after commit, the engine clears and recalculates the listed agents for this
            // template.
            if (agentsToRemove.Count == 0 && agentsToAdd.Count == 0)
            {
                Transaction.TransactionCommitted += () => _asyncEngine.RefreshConformity(template.Id);
                return;
            }
            Transaction.TransactionCommitted += () => _conformityEngine.CleanAgentsConformityStateAndLaunchCalculation("UpdateTemplateScope", agentsToAdd, agentsToRemove, new List<int>() { template.Id }, new List<int>() { template.Id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "AP_right_manage")]
        public bool DeleteCustomFieldInConformity(int id, int customFieldId)
        {
            // Returns false for an unknown template, for a template with a single property (which
            // is left untouched) and when no property uses this custom field. Otherwise it returns
            // the result of the last Delete.
            bool result = false;
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var daoConformity = context.Create<DaoConformity>();
                var daoProperties = context.Create<DaoConformityProperty>();
                var template = daoConformity.Get(id);
                if (template == null)
                {
                    return false;
                }
                if (template.Properties.Count > 1)
                {
                    var toRemove = new List<ConformityPropertyPoco>();
                    // Matches custom-field properties whose Property holds the field id as text.
                    // Each match is deleted and its results are removed from the data manager in
                    // the same pass.
                    foreach (var item in template.Properties.Where(x => x.PropertyType == ConformityPropertyType.CustomField && x.Property == customFieldId.ToString()))
                    {
                        toRemove.Add(item);
                        result = daoProperties.Delete(item);
                        //delete conformity result associated
                        _conformityDataManager.RemovePropertyResults(template.Id, item.Id);
                    }
                    // The items are removed from the template's collection in a second loop,
                    // because the first loop is still enumerating that collection.
                    foreach (var item in toRemove)
                    {
                        template.Properties.Remove(item);
                    }
                    IInterceptorAction interceptorAction = new ComplianceInterceptorAction("DeleteCustomField", template.Id);
                    context.Transaction.Interceptor.AddInterceptorAction(interceptorAction);
                    // Flushing the session sends the pending deletes within this transaction,
                    // after the interceptor action has been registered.
                    context.Transaction.Session.Flush();
                }
            }
            return result;
        }
        /// <summary>
        /// Removes conformity template
        /// </summary>
        /// <param name="id">Conformity Template Id</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage")]
        public void DeleteConformityTemplate(int id)
        {
            using (var context = DaoContext.CreateWithInterceptor(false))
            {

                //overwrite for manual scope
                QueryBuilderInterceptorAction interceptorAction = new QueryBuilderInterceptorAction(
                       "DeleteCompliance",
                        QueryBuilderConformity.ConformityColumns,
                        this._asyncEngine);
                context.Transaction.Interceptor.AddInterceptorAction(interceptorAction);


                var daoRecipe = context.Create<DaoRecipe>();
                var recipes = daoRecipe.GetRecipeWithConformity(id);
                // A template that a recipe still uses is not deleted. The method returns without
                // reporting anything.
                if (recipes != null && recipes.Count > 0)
                {
                    return;
                }
                // The engine deletes through this context's transaction, and the refresh runs only
                // after that transaction commits.
                _conformityEngine.DeleteConformity(context.Transaction, id);
                context.Transaction.TransactionCommitted += () => _asyncEngine.RefreshConformity(id);
            }
        }
        #endregion
        #region list view menu
        /// <summary>
        /// Partial View of the conformity templates list
        /// </summary>
        /// <returns>Partial conformity templates</returns>

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public ActionResult ConformityTemplates()
        {
            Transaction.IsReadOnly = true;
            return PartialView("Templates/ConformityTemplates");
        }
        /// <summary>
        /// Function to return the json page of conformity
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage,conformity_right_view")]
        public JsonResult GetConformityTemplates()
        {
            Transaction.IsReadOnly = true;

            using (var context = DaoContext.Create(daoFactory, Transaction))
            {

                var daoConformity = context.Create<DaoConformity>();
                var daoRecipe = context.Create<DaoRecipe>();

                var daoGroup = context.Create<DaoGroupManual>();
                var templates = daoConformity.GetAll();
                // Users who are neither super admin nor assigned to all groups see only templates
                // without a scope or templates inside their scope.
                if (ManagerCommon.IsNotSuperAdminAndNotAllGroupAssigned(LoggedUser))
                {
                    templates = templates.Where(x => x.GroupsGranted.Count == 0
                                            || ScopeUtils.IsConformityTemplateInScope(x, LoggedUser, context)).ToList();
                }
                var userScope = daoGroup.GetUserScope(LoggedUser);

                // Disabled templates are left out of the overall figure.
                var templateIdsToExclude = templates.Where(template => template.Disabled).Select(x => x.Id).ToArray();
                // The overall compliance is the average of the values for the user's scope, times
                // 100. With no values the nullable average is null, and the figure becomes 0.
                var compliance = (_conformityDataManager.GetConformity(userScope, null, base.ExcludeAndroidAgents, templateIdsToExclude)
                                         .Average(x => x.Value) ?? 0) * 100;
                return Json(new
                {
                    templates = templates.Select((template) =>
                    {
                        // For each template, the method gathers the property menu, the summary
                        // figures and the granted groups the user may see, ordered by Level. Only
                        // categories with at least one item are named.
                        var conformityMenu = this.ConformityViewMenu(template, null);
                        var currentTemplate = this.GetConformityTemplateData(template);
                        var currentGroupsGranted = template.GroupsGranted.Where(group => ScopeUtils.IsGroupInUserScope(group.Id, LoggedUser, context))
                         .OrderBy(x => x.Level)
                         .ToList();
                        // Permission flags come from the user's roles. Recipes that reference the
                        // template are listed with a flag saying whether the user may see each
                        // one.
                        return new
                        {
                            properties = conformityMenu.ListOfTabs.SelectMany(x => x.ListOfProperties).Where(property => property.ListOfItems.Count > 0).Select(x => new { name = x.Name }),
                            descriptions = conformityMenu.ListOfTabs.SelectMany(x => x.ListOfProperties).Where(property => property.ListOfItems.Count > 0).SelectMany(x => x.ListOfItems.Select(item => item.Description)),
                            id = template.Id,
                            enabled = !template.Disabled,
                            description = template.Description,
                            name = template.Name,
                            groupsGranted = currentGroupsGranted.Select(group => new { id = group.Id, desc = group.Name == AllGroupsName ? Localization.Instance["GroupsController_all_groups"] : group.Name }),
                            canViewScope = (template.GroupsGranted.Count == 0 || ScopeUtils.IsConformityTemplateInScope(template, LoggedUser, context)),
                            canViewGroup = AccountManager.IsInRole(User, "conformity_right_manage,conformity_right_view"),
                            canEditPolicy = AccountManager.IsInRole(User, "conformity_right_manage"),
                            canDeleteTemplate = AccountManager.IsInRole(User, "conformity_right_manage"),
                            recipes = daoRecipe.GetRecipeWithConformity(template.Id).Select(x => new { name = x.Name, allowed = ScopeUtils.IsScenarioInScope(x.Id, LoggedUser, daoRecipe) }),
                            initialized = currentTemplate.Initialized,
                            isCalculating = currentTemplate.IsCalculating,
                            compliance = currentTemplate.Compliance,
                            nbDevices = currentTemplate.NbDevices,
                            compliantDevices = currentTemplate.CompliantDevices

                        };
                    }),
                    compliance = compliance

                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds the menu model for a template, a single agent or both. With neither, it returns
        /// the header fields with no tabs.
        /// </summary>
        private ConformityViewMenu ConformityViewMenu(ConformityTemplatePoco template, int? agentId)
        {
            var conformityViewList = new ConformityViewMenu
            {
                Id = template?.Id ?? 0,
                Name = template?.Name,
                Category = template?.Category?.Name,
                Description = template?.Description,
                AgentSingleId = agentId,
                Template = template,
                ListOfTabs = new List<ConformityPropertyTab>()
            };
            IList<PropertyResult> actualResults;

            if (template != null)
            {
                // With a template, the results are all of its results or, for one agent, that
                // agent's results for it. With only an agent, they are all of that agent's results
                // across templates.
                actualResults = agentId == null ? _conformityDataManager.GetAllPropertyResultsForTemplate(template.Id) :
                        _conformityDataManager.GetPropertyResults(template.Id, (int)agentId);
            }
            else if (agentId != null)
            {
                actualResults = _conformityDataManager.GetAllPropertyResultsForAgent((int)agentId);
            }
            else
            {
                return conformityViewList;
            }

            // Only properties that have at least one result are loaded. The array holds distinct
            // property ids, and an empty array skips the query.
            var templates = actualResults.Select(x => x.PropertyId).Distinct().ToArray();
            var daoConformityProperties = daoFactory.CreateDaoConformityProperty(Transaction);
            var properties = templates.Length == 0 ? new List<ConformityPropertyPoco>() : daoConformityProperties.GetAll(templates);
            // Enum.GetValues yields the values in order of their numeric value, so the tabs appear
            // in that order.
            foreach (TypeOfConformityPropertyTab item in Enum.GetValues(typeof(TypeOfConformityPropertyTab)))
            {
                ConformityPropertyTab templatePropertyTab = null;
                switch (item)
                {
                    case TypeOfConformityPropertyTab.HardwareBase:
                        // Category is set after each builder returns, because the builders fill
                        // only the name and the categories.
                        templatePropertyTab = this.CreateHardwareCategoryTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.HardwareBase;
                        break;
                    case TypeOfConformityPropertyTab.OsAndSoftware:
                        templatePropertyTab = this.CreateSoftwareCategoryTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.OsAndSoftware;
                        break;
                    case TypeOfConformityPropertyTab.Peripherals:
                        templatePropertyTab = this.CreateDeviceConfigurationCategoryTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.Peripherals;
                        break;
                    case TypeOfConformityPropertyTab.ManagerConfiguration:
                        templatePropertyTab = this.CreateManagerConfigurationCategoryTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.ManagerConfiguration;
                        break;
                    case TypeOfConformityPropertyTab.HardwareDIskAndCards:
                        templatePropertyTab = this.CreateHardwareCardsAndDisksCategoryTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.HardwareDIskAndCards;
                        break;
                    case TypeOfConformityPropertyTab.DeviceConfiguration:
                        templatePropertyTab = this.CreateDeviceCategoryTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.DeviceConfiguration;
                        break;
                    case TypeOfConformityPropertyTab.PatchManagement:
                        templatePropertyTab = this.CreatePatchManagementTable(properties);
                        templatePropertyTab.Category = TypeOfConformityPropertyTab.PatchManagement;
                        break;
                }
                // Only the tabs with a case above are shown; the enum holds other tab names too.
                if (templatePropertyTab != null)
                    conformityViewList.ListOfTabs.Add(templatePropertyTab);
            }
            return conformityViewList;
        }
        #endregion
        #region Property window editing
        /// <summary>
        /// Get Property Dialog Object for compliance editing
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult EditPropertyDialog(int propertyCategory, int panelCategory)
        {
            var creationWebDialog = new ConformityCreationWebDialog();
            creationWebDialog.Properties = new List<ConformityPropertyCreationJson>();
            // panelCategory picks the helper, and propertyCategory is cast to that tab's own enum;
            // casts do not check that the number is defined. A panel with no case here returns an
            // empty Properties list.
            switch ((TypeOfConformityPropertyTab)panelCategory)
            {
                case TypeOfConformityPropertyTab.HardwareBase:
                    Miletia.Manager.Conformity.ConformityUtils.GetPropertyDialogHardWare((TypeOfHardwareBaseProperty)propertyCategory, creationWebDialog);
                    break;
                case TypeOfConformityPropertyTab.OsAndSoftware:
                    Miletia.Manager.Conformity.ConformityUtils.GetPropertyDialogSoftware((TypeOfSoftwareAndOsProperty)propertyCategory, creationWebDialog);
                    break;
                case TypeOfConformityPropertyTab.Peripherals:
                    Miletia.Manager.Conformity.ConformityUtils.GetPropertyDialogDeviceConfiguration((TypeOfPeripheralProperty)propertyCategory, creationWebDialog);
                    break;
                case TypeOfConformityPropertyTab.ManagerConfiguration:
                    Miletia.Manager.Conformity.ConformityUtils.GetPropertyDialogManagerConfiguration((TypeOfManagerConfigurationProperty)propertyCategory, creationWebDialog);
                    break;
                case TypeOfConformityPropertyTab.HardwareDIskAndCards:
                    Miletia.Manager.Conformity.ConformityUtils.GetPropertyDialogCardAndDisksConfiguration((TypeOfCardsAndDisksProperty)propertyCategory, creationWebDialog);
                    break;
            }
            return Json(creationWebDialog);
        }
        /// <summary>
        /// Function to change properties compliance on form
        /// </summary>
        /// <param name="unitype">The unit data type selected</param>
        /// <returns>List of Comparators allowed for this unit type</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "conformity_right_manage")]
        public JsonResult ChangeUnitTypeFromConformityDialog(ConformityUnitType unitype)
        {
            // Returns the comparators that the shared utility allows for the chosen unit type.
            var listOfConformityPropertyType = Miletia.Manager.Conformity.ConformityUtils.LoadComparatorListFromTypeIfSpecified(unitype);
            return Json(listOfConformityPropertyType, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Function to create Device category of properties to be shown on conformity table
        /// </summary>
        /// <param name="properties">properties loaded with results</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreateDeviceCategoryTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab();
            tab.ListOfProperties = new List<ConformityPropertyCategory>();
            tab.Name = Localization.Instance["Conformity_DeviceConfiguration"];

            // Distinct drops repeated values when enum names share a number. The default case
            // throws, so every value of TypeOfDevicesProperty needs a case here.
            foreach (TypeOfDevicesProperty item in Enum.GetValues(typeof(TypeOfDevicesProperty)).Cast<TypeOfDevicesProperty>().Distinct())
            {
                switch (item)
                {
                    //Agent version
                    case TypeOfDevicesProperty.AgentVersion:
                        // The expression's member name is the fallback used to build the Type text
                        // to match; here it gives "AgentPoco.DeviceAgentVersion".
                        this.LoadPropertyInView<AgentPoco, string>(tab, "QueryConformityDeviceAgentVersion", properties, agent => agent.DeviceAgentVersion);
                        break;
                    case TypeOfDevicesProperty.Domain:
                        this.LoadPropertyInView<AgentPoco, string>(tab, "QueryConformityDomain", properties, agent => agent.Domain);
                        break;

                    case TypeOfDevicesProperty.DotNetFrameworkVersion:
                        this.LoadPropertyInView<AgentPoco, string>(tab, "QueryConformityDotNetFrameworkVersion", properties, agent => agent.DotNetFrameworkVersion);
                        break;

                    case TypeOfDevicesProperty.MachineName:
                        this.LoadPropertyInView<AgentPoco, string>(tab, "QueryConformityMachineName", properties, agent => agent.MachineName);
                        break;
                    case TypeOfDevicesProperty.CurrentTimeZone:
                        this.LoadPropertyInView<AgentPoco, string>(tab, "QueryConformityCurrentTimeZone", properties, agent => agent.CurrentTimeZone);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            return tab;
        }
        /// <summary>
        /// Function to create Patch management category of properties to be shown on conformity table
        /// </summary>
        /// <param name="properties">properties loaded with results</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreatePatchManagementTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab()
            {
                Name = Localization.Instance["Conformity_PatchManagement"],
                ListOfProperties = new List<ConformityPropertyCategory>()
            };
            // The three categories are added in a fixed order. Each matches properties by the
            // UpdateHistoryEntryPoco member in its expression when no inventory name is found.
            this.LoadPropertyInView<UpdateHistoryEntryPoco, string>(tab, "Conformity_PatchManagement_InstalledUpdates_KBArticle", properties, entry => entry.KBArticle);
            this.LoadPropertyInView<UpdateHistoryEntryPoco, string>(tab, "Conformity_PatchManagement_InstalledUpdates_Title", properties, entry => entry.Title);
            this.LoadPropertyInView<UpdateHistoryEntryPoco, DateTime>(tab, "Conformity_PatchManagement_InstalledUpdates_Date", properties, entry => entry.Date);
            return tab;
        }
        /// <summary>
        /// Function to create Card and Disk category of properties to be shown on conformity table
        /// </summary>
        /// <param name="properties">properties loaded with results</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreateHardwareCardsAndDisksCategoryTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab();
            tab.ListOfProperties = new List<ConformityPropertyCategory>();
            tab.Name = Localization.Instance["Conformity_HardwareDIskAndCards"];

            // As in the device tab, an enum value without a case throws instead of being skipped.
            foreach (TypeOfCardsAndDisksProperty item in Enum.GetValues(typeof(TypeOfCardsAndDisksProperty)).Cast<TypeOfCardsAndDisksProperty>().Distinct())
            {
                switch (item)
                {
                    case TypeOfCardsAndDisksProperty.Network:
                        this.LoadPropertiesInView<NetworkPoco>(tab, "Inventory_GetInfo_GridCol_Network_Title", properties);
                        break;
                    case TypeOfCardsAndDisksProperty.Disk:
                        this.LoadPropertiesInView<DriveDiskPoco>(tab, "Inventory_GetInfo_GridCol_Disk_Title", properties);
                        break;
                    case TypeOfCardsAndDisksProperty.Partition:
                        this.LoadPropertiesInView<DrivePartitionPoco>(tab, "Inventory_GetInfo_GridCol_Partitions_Title", properties);
                        break;
                    case TypeOfCardsAndDisksProperty.Memory:
                        this.LoadPropertiesInView<CardMemoryPoco>(tab, "Inventory_GetInfo_GridCol_Memories_Title", properties);
                        break;
                    case TypeOfCardsAndDisksProperty.Graphics:
                        this.LoadPropertiesInView<CardVideoPoco>(tab, "Inventory_GetInfo_GridCol_VideoCard_Title", properties);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            return tab;
        }
        /// <summary>
        /// Function to create Hardware Category of properties to be shown on conformity table
        /// </summary>
        /// <param name="properties">properties loaded with results</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreateHardwareCategoryTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab();
            tab.ListOfProperties = new List<ConformityPropertyCategory>();
            tab.Name = Localization.Instance["Conformity_HardwareBase"];
            // Unlike the device and card tabs, enum values without a case are skipped here without
            // an error.
            foreach (TypeOfHardwareBaseProperty item in Enum.GetValues(typeof(TypeOfHardwareBaseProperty)))
            {
                switch (item)
                {
                    case TypeOfHardwareBaseProperty.BIOS:
                        this.LoadPropertiesInView<BiosPoco>(tab, "QueryConformity_Bios", properties);
                        break;
                    case TypeOfHardwareBaseProperty.Motherboard:
                        this.LoadPropertiesInView<MotherboardPoco>(tab, "QueryConformity_MotherBoard", properties);
                        break;
                    case TypeOfHardwareBaseProperty.Processor:
                        this.LoadPropertiesInView<ProcessorPoco>(tab, "QueryConformity_Processors", properties);
                        break;
                    case TypeOfHardwareBaseProperty.Computer:
                        this.LoadPropertiesInView<ComputerPoco>(tab, "QueryConformity_Computer", properties);
                        break;
                    default:
                        break;
                }
            }
            return tab;
        }
        /// <summary>
        /// Function to create a category of properties
        /// </summary>
        /// <param name="name">Localization key</param>
        /// <param name="properties">property list to create a category</param>
        private ConformityPropertyCategory CreateCategory(string name, IList<ConformityPropertyPoco> properties)
        {
            // Name is translated for display. Each item's Description is the key name +
            // "_Description" when that key exists, otherwise a per-property key from
            // GetDescriptionFromConformityProperty.
            var conformityType = new ConformityPropertyCategory()
            {
                Name = Localization.Instance[name],
                ListOfItems = new List<ConformityPropertyCategoryItem>()
            };
            // A DaoContext is opened for each category and serves the custom-field name lookups in
            // GetJsonValueForProperty.
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                foreach (var item in properties)
                {

                    var propertyItem = new ConformityPropertyCategoryItem()
                    {
                        Property = GetJsonValueForProperty(item, context),
                        Description = Localization.Instance.Contains(name + "_Description") ? name + "_Description" : GetDescriptionFromConformityProperty(item)
                    };
                    conformityType.ListOfItems.Add(propertyItem);
                }
            }
            return conformityType;
        }
        /// <summary>
        /// Function to load specific properties inside a tab
        /// </summary>
        private void LoadPropertiesInView<T>(ConformityPropertyTab tab, string name, IList<ConformityPropertyPoco> properties)
        {
            // An empty property list adds no category at all, so tabs show only categories whose
            // properties have results.
            if (tab == null || properties == null || properties.Count == 0 || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            Type typeProperty = typeof(T);
            // NetworkPoco names are looked up relative to AgentPoco, and every other type relative
            // to InventoryPoco.
            var type = typeProperty == typeof(NetworkPoco) ? typeof(AgentPoco) : typeof(InventoryPoco);
            //get complete type name
            var propertyName = ConformityUtils.GetInventoryPropertyName(typeProperty, type);
            // Without a name from GetInventoryPropertyName, any Type that contains "<TypeName>."
            // matches. Example: ProcessorPoco matches every Type containing "ProcessorPoco.".
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                propertyName = typeProperty.Name + ".";
            }
            var categoryProperties = GetCategoryProperties<T>(properties, propertyName);
            var category = CreateCategory(name, categoryProperties);
            tab.ListOfProperties.Add(category);
        }

        /// <summary>
        /// Function to separate custom field properties and other properties
        /// </summary>
        /// <typeparam name="T">Property type to check</typeparam>
        /// <param name="properties">Full list of properties</param>
        /// <param name="typeName">Property type name</param>
        /// <returns>list of properties filtered</returns>
        private ConformityPropertyPoco[] GetCategoryProperties<T>(IList<ConformityPropertyPoco> properties, string typeName)
        {
            ConformityPropertyPoco[] categoryProperties = null;
            // Custom fields are picked by PropertyType alone. All other types are picked by
            // substring match on Type, which also matches longer names that contain typeName. An
            // empty typeName matches nothing.
            if (typeof(T) == typeof(CustomFieldPoco))
            {
                categoryProperties = properties.Where(x => x.PropertyType == ConformityPropertyType.CustomField).ToArray();
            }
            else
            {
                categoryProperties = properties.Where(x => x.Type != null && !string.IsNullOrEmpty(typeName) && x.Type.Contains(typeName)).ToArray();
            }

            return categoryProperties;
        }
        /// <summary>
        /// Function to load specific properties inside a tab
        /// </summary>
        /// <typeparam name="T">local variable type</typeparam>
        /// <typeparam name="U">The expression type - what property</typeparam>
        private void LoadPropertyInView<T, U>(ConformityPropertyTab tab, string name, IList<ConformityPropertyPoco> properties, Expression<Func<T, U>> property)
        {
            if (tab == null || properties == null || properties.Count == 0 || string.IsNullOrWhiteSpace(name) || property == null)
            {
                return;
            }
            Type typeProperty = typeof(T);
            var type = typeProperty == typeof(NetworkPoco) ? typeof(AgentPoco) : typeof(InventoryPoco);
            //get complete type name
            string typeName = ConformityUtils.GetInventoryPropertyName(typeProperty, type);
            // The fallback name is "<TypeName>.<Member>" taken from the expression body; for
            // example, agent => agent.Domain gives "AgentPoco.Domain". A body that is not a plain
            // member access adds no category.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                MemberExpression memberExpression = property.Body as MemberExpression;
                if (memberExpression == null)
                {
                    return;
                }
                typeName = typeProperty.Name + "." + memberExpression.Member.Name;
            }
            var propertiesArray = properties.Where(x => x.Type != null && !string.IsNullOrEmpty(typeName) && x.Type.Contains(typeName)).ToArray();
            var category = CreateCategory(name, propertiesArray);
            tab.ListOfProperties.Add(category);
        }
        /// <summary>
        /// Function to get the json version of the property and the description
        /// </summary>
        private ConformityPropertyPocoJson GetJsonValueForProperty(ConformityPropertyPoco property, DaoContext context)
        {
            // Backslashes are doubled, so "C:\Temp" is sent as "C:\\Temp". Enum fields are sent as
            // their integer values in text form.
            var conformityPropertyJson = new ConformityPropertyPocoJson
            {
                id = property.Id,
                value = property.Value != null ? property.Value.Replace("\\", "\\\\") : property.Value,  // adressing "\" char issue
                propertyOperator = ((int)property.Comparator).ToString(),
                property = property.Property != null ? property.Property.Replace("\\", "\\\\") : property.Property,
                type = property.Type,
                propertyType = ((int)property.PropertyType).ToString(),
                targetType = ((int)property.ValueType).ToString(),
                unitType = ((int)property.UnitType).ToString()

            };
            //custom field check and regular property
            bool customFieldNotFound;
            // property is replaced here by the display name from GetConformityItemName. The
            // not-found flag it returns is not used.
            conformityPropertyJson.property = Miletia.Manager.Conformity.ConformityUtils.GetConformityItemName(property.PropertyType, property.Property, context, out customFieldNotFound);
            return conformityPropertyJson;
        }
        /// <summary>
        /// Function to create Software and OS section in the results-table
        /// </summary>
        /// <param name="properties">properties identified by reader</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreateSoftwareCategoryTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab();
            tab.ListOfProperties = new List<ConformityPropertyCategory>();
            tab.Name = Localization.Instance["Conformity_OsAndSoftware"];
            foreach (TypeOfSoftwareAndOsProperty item in Enum.GetValues(typeof(TypeOfSoftwareAndOsProperty)))
            {
                switch (item)
                {
                    case TypeOfSoftwareAndOsProperty.Application:
                        this.LoadPropertiesInView<ApplicationInstalledPoco>(tab, "Inventory_SystemInformation_Applications", properties);
                        break;
                    case TypeOfSoftwareAndOsProperty.OperatingSystem:
                        this.LoadPropertiesInView<OperatingSystemPoco>(tab, "QueryConformity_OperatingSystem", properties);
                        break;
                    case TypeOfSoftwareAndOsProperty.SecurityProduct:
                        this.LoadPropertiesInView<DeviceSecurityPoco>(tab, "DeviceSecurity_Home_Title", properties);
                        break;
                    case TypeOfSoftwareAndOsProperty.Reboot:
                        // Reboot is a single boolean member, so it uses the expression-based
                        // loader, with "AgentPoco.RebootRequired" as the fallback match.
                        this.LoadPropertyInView<AgentPoco, bool>(tab, "QueryConformityAgent_RebootRequired", properties, agent => agent.RebootRequired);
                        break;
                    default:
                        break;
                }
            }
            return tab;
        }
        /// <summary>
        /// Function to create Device configuration section in the results-table
        /// </summary>
        /// <param name="properties">properties identified by reader</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreateDeviceConfigurationCategoryTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab();
            tab.ListOfProperties = new List<ConformityPropertyCategory>();
            tab.Name = Localization.Instance["Conformity_Peripherals"];
            // Each peripheral type adds a category only when it has matching properties. Enum
            // values without a case are skipped.
            foreach (TypeOfPeripheralProperty item in Enum.GetValues(typeof(TypeOfPeripheralProperty)))
            {
                switch (item)
                {
                    case TypeOfPeripheralProperty.Monitor:
                        this.LoadPropertiesInView<DeviceMonitorPoco>(tab, "Inventory_GetInfo_GridCol_Monitor_Title", properties);
                        break;

                    case TypeOfPeripheralProperty.Pointer:
                        this.LoadPropertiesInView<DevicePointingPoco>(tab, "Inventory_GetInfo_GridCol_PointingDevice_Title", properties);
                        break;

                    case TypeOfPeripheralProperty.Keyboard:
                        this.LoadPropertiesInView<DeviceKeyboardPoco>(tab, "Inventory_GetInfo_GridCol_Keyboard_Title", properties);
                        break;

                    case TypeOfPeripheralProperty.Printer:
                        this.LoadPropertiesInView<DevicePrinterPoco>(tab, "Inventory_GetInfo_GridCol_Printer_Title", properties);
                        break;

                    case TypeOfPeripheralProperty.Sound:
                        this.LoadPropertiesInView<CardSoundPoco>(tab, "Inventory_GetInfo_GridCol_SoundDevice_Title", properties);
                        break;

                    default:
                        break;
                }
            }
            return tab;
        }
        /// <summary>
        /// Function to create Manager configuration section in the results-table
        /// </summary>
        /// <param name="properties">properties identified by reader</param>
        /// <returns>tab to be added presented in front-end form</returns>
        private ConformityPropertyTab CreateManagerConfigurationCategoryTable(IList<ConformityPropertyPoco> properties)
        {
            var tab = new ConformityPropertyTab();
            tab.ListOfProperties = new List<ConformityPropertyCategory>();
            tab.Name = Localization.Instance["Conformity_ManagerConfiguration"];
            foreach (TypeOfManagerConfigurationProperty item in Enum.GetValues(typeof(TypeOfManagerConfigurationProperty)))
            {
                switch (item)
                {
                    case TypeOfManagerConfigurationProperty.Group:
                        this.LoadPropertiesInView<GroupManual>(tab, "QueryConformity_Group", properties);
                        break;
                    case TypeOfManagerConfigurationProperty.Monitoring:
                        this.LoadPropertiesInView<IncidentManagementPoco>(tab, "QueryConformity_IncidentManagement", properties);
                        break;
                    case TypeOfManagerConfigurationProperty.CustomTag:
                        this.LoadPropertiesInView<Miletia.Common.Agent.Groups.CustomTags>(tab, "QueryConformity_CustomTags", properties);
                        break;
                    case TypeOfManagerConfigurationProperty.CustomField:
                        // Custom fields go through the PropertyType branch of
                        // GetCategoryProperties, so every custom-field property lands in this
                        // category whatever its Type says.
                        this.LoadPropertiesInView<CustomFieldPoco>(tab, "Custom_Field_Compliance", properties);
                        break;
                    default:
                        break;
                }
            }
            return tab;
        }
        /// <summary>
        /// Function to Parse multiple date time information received from dao
        /// </summary>
        /// <param name="propertyValue">full string value</param>
        /// <returns>string formatted</returns>
        private string ParseMultipleDatesProperty(string propertyValue)
        {
            // Splits on ";" and drops empty parts. Each part is parsed with the browser's culture
            // and rewritten in the ISO 8601 round-trip form; parts that do not parse stay as they
            // were. The parts are joined again with ";", so "x;;y" becomes "x;y".
            string stringDate = "";
            foreach (var item in propertyValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                stringDate += !string.IsNullOrEmpty(stringDate) ? ";" : "";
                DateTime currentDateTime;
                stringDate += DateTime.TryParse(item, BrowserCulture, DateTimeStyles.None, out currentDateTime) ? currentDateTime.ToString("o") : item;
            }
            return stringDate;
        }
        #endregion
    }
}
