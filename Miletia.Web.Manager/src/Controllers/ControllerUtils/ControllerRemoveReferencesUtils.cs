/*
 * Gathers the entities that still reference a custom field or a conformity template, so that
 * removal can show what blocks it. Matches are looked for in conformity templates, scenario
 * recipes and monitoring rules. Each Check method returns either an empty list or a single summary
 * entry. That entry records whether the logged user lacks the right to see such entities, plus one
 * detail per referencing entity: whether the user may remove it (edit right and scope) and a list
 * of the matching references. CheckCustomFieldsInConformity calls
 * CheckConformityTemplateInScenario for each template, so scenarios using that template appear
 * nested under it. Monitoring rules are matched indirectly, through send-mail actions in the
 * rule's error and warning recipes.
 */
#nullable disable
namespace Miletia.Web.Manager.Controllers.ControllerUtils;

using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Conformity;
using Miletia.Common.Manager;
using Miletia.Common.Utils;

using Miletia.AccountEngine;

using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Conformity;
using Miletia.Dao.Repository.Monitoring;

using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.Action;
using Miletia.Manager.AutomaticPolicies.Conditions;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Modals.RemoveItemModal;
using Miletia.Manager.Common.Modals.RemoveItemModal.Conformity;
using Miletia.Manager.Common.Modals.RemoveItemModal.CustomFields;
using Miletia.Manager.Common.Modals.RemoveItemModal.Monitoring;
using Miletia.Manager.Common.Modals.RemoveItemModal.Scenario;

using System;
using System.Collections.Generic;
using System.Linq;

public static class ControllerRemoveReferencesUtils
{
    public static List<ConformityBlockingDetails> CheckCustomFieldsInConformity(int customFieldId, string customFieldName, UserPoco loggedUser, DaoContext context)
    {

        var dependentInformations = new List<ConformityBlockingDetails>();

        var conformityCustomFields = context.Create<DaoConformity>().GetConformityWithCustomField(customFieldId);
        // Rights are computed once for the user and applied to every detail in the list.
        var hasUserRights = RoleUtils.CanSeeConformityTemplate(loggedUser);
        var canEdit = RoleUtils.CanEditConformityTemplate(loggedUser);
        if (conformityCustomFields != null && conformityCustomFields.Count > 0)
        {
            var itemInfo = new ConformityBlockingDetails
            {
                HasNoUserRights = !hasUserRights,
            };

            foreach (var conformity in conformityCustomFields)
            {
                // A template counts as in scope only when the call returns true and also reports 1
                // through its out value.
                var inScope = ScopeUtils.IsConformityTemplateInScope(
                        conformity.Id,
                        loggedUser,
                        context,
                        out int isInScope
                    ) && isInScope == 1;

                var detail = new ConformityBlockingDetail
                {
                    Removable = canEdit && inScope,
                    ItemId = conformity.Id,
                    EntityName = conformity.Name,
                    EntityDescription = !string.IsNullOrWhiteSpace(conformity.Description) ? conformity.Description : Localization.Instance["Conformity_Templates_NoDescription"]
                };

                var referencesList = new CustomFieldBlockingReferencesList();
                // Here PropertyType is compared as an enum and Property as text, so "7" matches id
                // 7 but "07" would not.
                foreach (var item in conformity.Properties.Where(x => x.PropertyType == ConformityPropertyType.BasicCustomInformation && x.Property == customFieldId.ToString()))
                {
                    referencesList.AddCustomFieldDetails(customFieldName, item.Comparator, item.Value);
                }

                detail.ReferencesList = referencesList;
                // A trace: 5 properties with 2 matches gives 2 < 4, so true; 5 properties with 4
                // matches gives 4 < 4, so false.
                detail.DetailsRemovable = referencesList.Details.Count < (conformity.Properties.Count - 1);

                // Scenarios that use this template are attached as a nested blocking group.
                detail.BlockingElementsGroup = CheckConformityTemplateInScenario(conformity, loggedUser, context);

                itemInfo.BlockingElements.Add(detail);
            }
            dependentInformations.Add(itemInfo);
        }

        return dependentInformations;
    }

    public static List<ScenarioBlockingDetails> CheckCustomFieldsInScenario(int customFieldId, string customFieldName, UserPoco loggedUser, DaoContext context)
    {
        var daoScenario = context.Create<DaoRecipe>();
        var dependentInformations = new List<ScenarioBlockingDetails>();

        IList<RecipePoco> recipes = new List<RecipePoco>();
        // A recipe is added once per matching condition, so a recipe with two matching conditions
        // gets two details below.
        foreach (var recipe in daoScenario.GetRecipesWithConditions())
        {
            // The Where keeps only AutomaticPolicyConditionInventory settings, so the foreach cast
            // to that type always succeeds.
            foreach (AutomaticPolicyConditionInventory setting in recipe.ConditionSetting.Select(x => x.Settings).Where(x => x is AutomaticPolicyConditionInventory))
            {
                if (setting.conformityProperty != null)
                {
                    if (IsBasicCustomInformation(setting.conformityProperty.PropertyType) && setting.conformityProperty.Property == customFieldId.ToString())
                    {
                        recipes.Add(recipe);
                    }
                }
            }
        }

        var hasUserRights = RoleUtils.CanSeeScenario(loggedUser);
        var canEdit = RoleUtils.CanEditScenario(loggedUser);
        // recipes is never null here, so only the count decides whether a summary entry is
        // returned.
        if (recipes != null && recipes.Count > 0)
        {
            var itemInfo = new ScenarioBlockingDetails
            {
                HasNoUserRights = !hasUserRights,
            };

            foreach (var recipe in recipes)
            {
                var inScope = ScopeUtils.IsScenarioInScope(
                        recipe.Id,
                        loggedUser,
                        daoScenario,
                        out int isInScope
                    ) && isInScope == 1;
                var detail = new ScenarioBlockingDetail
                {
                    Removable = canEdit && inScope,
                    ItemId = recipe.Id,
                    EntityName = recipe.Name,
                    EntityDescription = !string.IsNullOrWhiteSpace(recipe.Description) ? recipe.Description : Localization.Instance["Scenario_NoDescription"]
                };

                var referenceList = new CustomFieldBlockingReferencesList();
                foreach (var setting in recipe.ConditionSetting.Where(x => x.Settings is AutomaticPolicyConditionInventory))
                {
                    var conditionSetting = setting.Settings as AutomaticPolicyConditionInventory;
                    if (conditionSetting.conformityProperty == null)
                    {
                        continue;
                    }
                    // PropertyType is accepted as the enum name or its number, as in the first
                    // pass, while Property is parsed as an integer.
                    var isCustomFieldProperty = IsBasicCustomInformation(conditionSetting.conformityProperty.PropertyType);
                    var isPropertyNumeric = int.TryParse(conditionSetting.conformityProperty.Property, out int id);
                    if (isCustomFieldProperty && isPropertyNumeric && id == customFieldId)
                    {
                        // The comparator is stored as a numeric string and cast to the enum; a
                        // non-numeric value makes int.Parse throw.
                        var comparator = (ConformityOperatorType)int.Parse(conditionSetting.conformityProperty.Comparator);
                        referenceList.AddCustomFieldDetails(customFieldName, comparator, conditionSetting.conformityProperty.Value);
                    }
                }
                detail.ReferencesList = referenceList;
                // Unlike conformity templates, scenario references are always marked as
                // individually removable.
                detail.DetailsRemovable = true;
                itemInfo.BlockingElements.Add(detail);
            }
            dependentInformations.Add(itemInfo);
        }
        return dependentInformations;
    }

    /// <summary>
    /// Returns false for null or unrecognized text; parsing is case-sensitive.
    /// </summary>
    private static bool IsBasicCustomInformation(string propertyType)
    {
        // Any name of the value or its number; Enum.ToString gives any one of its aliases.
        return Enum.TryParse(propertyType, out ConformityPropertyType type) && type == ConformityPropertyType.BasicCustomInformation;
    }

    /// <summary>
    /// Lists the recipes that reference a template and, for each, the Conformity conditions
    /// pointing at that template with their expected values. The description is passed through as
    /// is, with no localized default.
    /// </summary>
    public static List<RemoveDependentItemsDetails> CheckConformityTemplateInScenario(ConformityTemplatePoco template, UserPoco loggedUser, DaoContext context)
    {
        var returnResult = new List<RemoveDependentItemsDetails>();

        //Check scenario
        var daoScenario = context.Create<DaoRecipe>();
        var daoConformityTemplate = context.Create<DaoConformity>();
        var recipes = daoScenario.GetRecipesWithConformityTemplate(template.Id);

        var hasUserRights = RoleUtils.CanSeeScenario(loggedUser);
        var canEdit = RoleUtils.CanEditScenario(loggedUser);
        if (recipes != null && recipes.Count > 0)
        {
            var itemInfo = new ScenarioBlockingDetails
            {
                HasNoUserRights = !hasUserRights
            };

            foreach (var recipe in recipes)
            {
                var inScope = ScopeUtils.IsScenarioInScope(
                        recipe.Id,
                        loggedUser,
                        daoScenario,
                        out int isInScope
                    ) && isInScope == 1;
                var detail = new ScenarioBlockingDetail
                {
                    Removable = canEdit && inScope,
                    ItemId = recipe.Id,
                    EntityName = recipe.Name,
                    EntityDescription = recipe.Description,
                    ReferencesList = new ConformityBlockingReferencesList()
                };

                foreach (var setting in recipe.ConditionSetting.Where(x => x.Settings is AutomaticPolicyConditionItem))
                {
                    var conditionSetting = setting.Settings as AutomaticPolicyConditionItem;
                    // Only item conditions of type Conformity whose ItemId equals the template's
                    // id are counted.
                    if (conditionSetting.Type == ConditionType.Conformity && conditionSetting.ItemId == template.Id)
                    {
                        detail.ReferencesList.AddConformityDetails(template.Name, conditionSetting.Value);
                    }
                }

                detail.DetailsRemovable = true;

                itemInfo.BlockingElements.Add(detail);
            }
            returnResult.Add(itemInfo);
        }

        return returnResult;
    }

    /// <summary>
    /// Checks the rule's error recipes first, then its warning recipes. It returns true at the
    /// first send-mail action whose CustomFields contains the id. Null settings entries are skipped
    /// through the null-conditional access.
    /// </summary>
    private static bool CheckIfMonitoringRuleContainsCustomField(MonitoringRulePoco monitoringRule, int customFieldId, DaoRecipe daoRecipe)
    {
        var errorRecipes = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, monitoringRule, TriggerType.MonitoringRuleError, null);
        if (errorRecipes != null && errorRecipes.Any())
        {
            foreach (var recipe in errorRecipes.Where(recipe => recipe.ActionsSetting != null && recipe.ActionsSetting.Count != 0))
            {
                foreach (var setting in recipe.ActionsSetting)
                {
                    var sendMailAction = setting?.Settings as SendMailAction;
                    if (sendMailAction != null && sendMailAction.CustomFields != null && sendMailAction.CustomFields.Any() && sendMailAction.CustomFields.Contains(customFieldId))
                    {
                        return true;
                    }
                }
            }
        }

        // Reached when no error recipe matched; an empty or null warning set then means no
        // reference.
        var warningRecipes = AutomaticPoliciesEngine.GetRecipeForTriggerTypeAndRuleAndName(daoRecipe, monitoringRule, TriggerType.MonitoringRuleWarning, null);
        if (warningRecipes == null || !warningRecipes.Any())
        {
            return false;
        }

        foreach (var recipe in warningRecipes.Where(recipe => recipe.ActionsSetting != null && recipe.ActionsSetting.Count != 0))
        {
            foreach (var setting in recipe.ActionsSetting)
            {
                var sendMailAction = setting?.Settings as SendMailAction;
                if (sendMailAction != null && sendMailAction.CustomFields != null && sendMailAction.CustomFields.Any() && sendMailAction.CustomFields.Contains(customFieldId))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each rule costs up to two recipe lookups through CheckIfMonitoringRuleContainsCustomField.
    /// The references list holds only the field name, with no comparator or value.
    /// </summary>
    public static IList<MonitoringBlockingDetails> CheckCustomFieldsInMonitoring(int customFieldId, string customFieldName, UserPoco loggedUser, DaoContext context)
    {
        IList<MonitoringBlockingDetails> dependentInformations = new List<MonitoringBlockingDetails>();

        var daoRecipe = context.Create<DaoRecipe>();
        var daoMonitoringRule = context.Create<DaoMonitoringRule>();

        // ToList evaluates the per-rule recipe check once, so the Count test and the loop below do
        // not rerun it.
        var monitoringRules = daoMonitoringRule.GetAll().Where(x => CheckIfMonitoringRuleContainsCustomField(x, customFieldId, daoRecipe)).ToList();

        // With no matching rule, the empty list is returned before any rights are checked.
        if (monitoringRules.Count == 0)
        {
            return dependentInformations;
        }

        var hasUserRights = RoleUtils.CanSeeMonitoringRule(loggedUser);
        var canEdit = RoleUtils.CanEditMonitoringRule(loggedUser);

        var itemInfo = new MonitoringBlockingDetails
        {
            HasNoUserRights = !hasUserRights
        };


        foreach (var monitoringRule in monitoringRules)
        {
            var rulelist =
                new CustomFieldBlockingReferencesList();

            rulelist.AddCustomFieldDetails(customFieldName);

            var detail = new MonitoringRuleBlockingDetail
            {
                Removable = canEdit && ScopeUtils.IsMonitoringRuleInUserScope(
                    monitoringRule.Id,
                    loggedUser,
                    daoMonitoringRule),
                ItemId = monitoringRule.Id,
                EntityName = monitoringRule.Name,
                ReferencesList = rulelist,
                DetailsRemovable = true
            };
            itemInfo.BlockingElements.Add(detail);

        }
        dependentInformations.Add(itemInfo);

        return dependentInformations;
    }

}
