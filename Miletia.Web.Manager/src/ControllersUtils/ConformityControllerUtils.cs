/*
 * Converts a conformity template's condition properties to and from a JSON form made of named
 * field entries. EditionGetPropertiesData turns each non-rule property into one entry tagged with
 * its condition group, then gives each entry a text description built from its fields.
 * AddGroupProperties does the reverse: it reads each submitted entry back into a
 * ConformityPropertyPoco, checks group and monitoring rule values against the logged user's scope,
 * and appends the result to the caller's list. Both sides rely on the same field names and on the
 * "base|localization" packing of propertyType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Conformity;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Monitoring;
using Miletia.AccountEngine;
using Miletia.Manager.Common.Conformity;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Models;
using Miletia.Manager.Conformity;

namespace Miletia.Web.Manager.ControllersUtils
{
    public class ConformityControllerUtils
    {
        /// <summary>
        /// Loads the form and fills it with rules already existing in the database
        /// </summary>
        public static JsonRuleFormResultContent EditionGetPropertiesData(ConformityTemplatePoco template, DaoContext context, UserPoco loggedUser)
        {
            // Each template property that is not a ConformityRule becomes one entry in
            // ListOfContents.
            var result = new JsonRuleFormResultContent { name = "conditions" };

            // The localization table is loaded once and reused for every property in the loop.
            var customValuesLocalizations = ConformityUtils.GetPropertiesForAllTypesOfInventoryDatas();
            foreach (var rule in template.Properties.Where(x => x.PropertyType != ConformityPropertyType.ConformityRule))
            {
                var json = new List<JsonFormResult>();
                var id = new JsonFormResult { name = "id", value = rule.Id.ToString() };
                var ruleTypeObject = new JsonFormResult { name = "type", value = ((int)rule.PropertyType).ToString() };
                json.Add(id);
                json.Add(ruleTypeObject);
                // Group id 0 is mapped to 1, so an ungrouped property is shown in the first
                // condition group.
                var groupId = rule.PropertyGroupId == 0 ? 1 : rule.PropertyGroupId;
                // Type may hold "base;customName"; for example "Disk;Label" splits into
                // ["Disk","Label"], and "Disk;" gives just ["Disk"] because empty parts are
                // removed.
                var split = rule.Type.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                var comparator = new JsonFormResult { name = "comparator", value = ((int)rule.Comparator).ToString() };
                var valueObject = new JsonFormResult { name = "value", value = rule.Value };
                // The '|' packing is undone by AddGroupProperties, which takes the part before the
                // first '|' as the type and the part after the last '|' as the localization.
                var propertyType = new JsonFormResult { name = "propertyType", value = string.Format("{0}|{1}", split.FirstOrDefault(), ConformityUtils.GetCustomValueLocalization(rule, customValuesLocalizations, true)) };
                var inventoryType = new JsonFormResult { name = "inventoryType", value = ConformityUtils.GetCustomValueLocalization(rule, customValuesLocalizations, false) };
                // This repeats the "type" value, but it is the field AddGroupProperties reads to
                // restore PropertyType.
                var valuePropertyType = new JsonFormResult { name = "valuePropertyType", value = ((int)rule.PropertyType).ToString() };
                // ValueType None is not sent, as on submit a missing field falls back to it (3).
                if (rule.ValueType != ConformityValueType.None)
                {
                    var applicationScope = new JsonFormResult { name = "applicationScope", value = ((int)rule.ValueType).ToString() };
                    json.Add(applicationScope);
                }

                // A custom name type is sent only when Type had exactly two parts; with one part,
                // or three or more, no customNameType field is sent.
                if (split.Length == 2)
                {
                    var customNameType = new JsonFormResult { name = "customNameType", value = split.Last() };
                    json.Add(customNameType);
                }

                // The presence of customItemName is what marks the entry as a custom value when
                // the form is submitted.
                if (rule.Property != null)
                {
                    var customItemName = new JsonFormResult { name = "customItemName", value = rule.Property };
                    json.Add(customItemName);
                }

                var unitType = new JsonFormResult { name = "unitType", value = ((int)rule.UnitType).ToString() };
                json.Add(comparator);
                json.Add(valueObject);
                json.Add(propertyType);
                json.Add(inventoryType);
                json.Add(valuePropertyType);
                json.Add(unitType);
                var jsonToAdd = new JsonFormResultListAndDescription() { dataJson = json, conditionGroupId = groupId };
                result.ListOfContents.Add(jsonToAdd);
            }
            // Descriptions are added only after every entry's field list is complete.
            buildPropertyDescriptionFromJsonRule(result, context, loggedUser);
            return result;
        }

        private static void buildPropertyDescriptionFromJsonRule(JsonRuleFormResultContent result, DaoContext context, UserPoco loggedUser)
        {
            var description = new AutomaticPolicyControllerUtils.DescriptionBuilder();

            foreach (var content in result.ListOfContents)
            {
                // Each entry's description is built from its own field list alone.
                description = AutomaticPolicyControllerUtils.DescriptionConditionInventory(content.dataJson, context);
                content.description = description;
            }
        }

        /// <summary>
        /// Parses each submitted entry into a new property of the template, with PropertyGroupId
        /// set to index, and adds it to properties. A scope failure throws LocalizedException after
        /// earlier entries have already been added.
        /// </summary>
        internal static void AddGroupProperties(ConformityTemplatePoco template, JsonRuleFormResultContent formResult, DaoContext context, int index, UserPoco loggedUser, IList<ConformityPropertyPoco> properties)
        {
            // A null or empty form leaves properties unchanged.
            if (formResult?.ListOfContents == null || formResult.ListOfContents.Count == 0)
            {
                return;
            }

            foreach (var jsonForm in formResult.ListOfContents)
            {
                // A missing required field makes SingleOrDefault return null, so reading .value
                // throws; a duplicated field name or a non-numeric value also throws.
                var comparator = int.Parse(jsonForm.dataJson.SingleOrDefault(x => x.name == "comparator").value);
                var value = jsonForm.dataJson.SingleOrDefault(x => x.name == "value").value;
                var propertyType = jsonForm.dataJson.SingleOrDefault(x => x.name == "propertyType").value;
                // "Disk|Loc" gives application "Loc" and propertyType "Disk"; with no '|', both
                // take the whole string.
                var application = propertyType.Split('|').Last();
                propertyType = propertyType.Split('|').First();
                var unitType = int.Parse(jsonForm.dataJson.SingleOrDefault(x => x.name == "unitType").value);
                var comparatorType = int.Parse(jsonForm.dataJson.SingleOrDefault(x => x.name == "comparator").value);
                var ruleType = int.Parse(jsonForm.dataJson.SingleOrDefault(x => x.name == "valuePropertyType").value);

                var conditionRule = new ConformityPropertyPoco
                {
                    Comparator = (ConformityOperatorType)comparatorType,
                    PropertyType = (ConformityPropertyType)ruleType,
                    UnitType = (ConformityUnitType)unitType,
                    Value = value
                };

                var customItemName = jsonForm.dataJson.SingleOrDefault(x => x.name == "customItemName")?.value;
                var applicationScopeField = jsonForm.dataJson.SingleOrDefault(x => x.name == "applicationScope");
                var applicationScope = applicationScopeField != null ? int.Parse(applicationScopeField.value) : 3;
                var customNameType = jsonForm.dataJson.SingleOrDefault(x => x.name == "customNameType")?.value;
                // For a custom value, Type becomes "base;customNameType" when a customNameType was
                // sent, otherwise the localization part; e.g. "Disk|Loc" with "Label" gives
                // "Disk;Label", and without it gives "Loc".
                if (customItemName != null)
                {
                    propertyType = customNameType != null ? propertyType + ";" + customNameType : application;
                    applicationScope = 2; // Custom value, applyOn settings is nonsense
                }

                conditionRule.Property = customItemName;
                conditionRule.ValueType = (ConformityValueType)applicationScope;
                conditionRule.Type = propertyType;
                // All entries from one form share the same group, given by index.
                conditionRule.PropertyGroupId = index;
                conditionRule.Template = template;
                int groupId = -1;
                // A Group value that does not parse as an integer skips the scope check.
                if (conditionRule.PropertyType == ConformityPropertyType.Group && int.TryParse(conditionRule.Value, out groupId))
                {
                    if (!ScopeUtils.IsGroupInUserScope(groupId, loggedUser, context))
                    {
                        throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                    }
                }
                else if (conditionRule.PropertyType == ConformityPropertyType.MonitoringRuleValue && int.TryParse(conditionRule.Value, out groupId))
                {
                    // A monitoring rule value passes only if the user may see monitoring rules at
                    // all and the parsed rule id lies within their scope.
                    var monitoringRuleDao = context.Create<DaoMonitoringRule>();
                    if (!RoleUtils.CanSeeMonitoringRule(loggedUser) || !ScopeUtils.IsMonitoringRuleInUserScope(groupId, loggedUser, monitoringRuleDao))
                    {
                        throw new LocalizedException("Scenario_Form_OutOfScope_Validator");
                    }
                }

                // An entry is added only after its checks pass, so a failure stops processing of
                // all later entries.
                properties.Add(conditionRule);
            }
        }
    }
}
