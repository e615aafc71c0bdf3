/*
 * DaoRecipe is a repository for RecipePoco that builds NHibernate QueryOver queries on the session
 * it inherits from DaoBase, which is tied to the DaoTransaction given to the constructor. Most
 * methods pick recipes by joining one of their TrigActSettingsPoco settings. On each setting, Type
 * gives its role (Trigger, Action or Condition) and TypeTrigActSetting holds a TriggerType,
 * ActionType or ConditionType value cast to int. Several methods also match TemplateId against a
 * caller's id. Queries that join ActionsSetting or ConditionSetting, and GetAllTriggerWithGroup,
 * apply DistinctRootEntity so each recipe is listed once. GetNameFromId builds a display label
 * from localized trigger text and the creation date.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Common
{
    /// <summary>
    /// Class dedicated to Recipe
    /// </summary>
    public class DaoRecipe : DaoBase<RecipePoco, int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DaoRecipe"/> class.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public DaoRecipe(DaoTransaction transaction)
            : base(transaction, null)
        {
        }

        /// <summary>
        /// Gets all enabled recipes with the given trigger type.
        /// </summary>
        /// <param name="triggerType">Type of the trigger.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetAllEnableWithTriggerType(TriggerType triggerType)
        {
            // The alias variable is never dereferenced; it only names the joined TriggerSetting
            // inside the query expressions, so its null value does not matter.
            TrigActSettingsPoco trigActSettingsPoco = null;
            // The join is inner, so recipes without a TriggerSetting are never returned. The
            // Enable test and both setting tests all become SQL conditions.
            return session.QueryOver<RecipePoco>()
                          .Where(x => x.Enable)
                          .JoinAlias(x => x.TriggerSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Trigger)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)triggerType)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets the recipe from identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Recipe POCO</returns>
        public RecipePoco GetRecipeFromId(int id)
        {
            // SingleOrDefault yields null when no recipe has this id, so callers must check the
            // result before using it.
            return session.QueryOver<RecipePoco>()
                    .Where(x => x.Id == id)
                    .SingleOrDefault();
        }

        /// <summary>
        /// Gets the recipe name from identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Recipe name</returns>
        public string GetNameFromId(int id)
        {
            // The label starts empty, so a trigger type not handled by the switch below gives a
            // label that is only the separator and the date.
            string recipeName = string.Empty;
            RecipePoco recipeInfo = session.QueryOver<RecipePoco>()
                    .Where(x => x.Id == id)
                    .SingleOrDefault();

            // A recipe that is found must have a TriggerSetting, because the cast below
            // dereferences it without a null check.
            if (recipeInfo != null)
            {
                // The stored int is cast back to TriggerType. Other values, such as Conformity or
                // Schedule, match no case and leave the name part empty.
                switch ((TriggerType)recipeInfo.TriggerSetting.TypeTrigActSetting)
                {
                    case TriggerType.Enroll:
                        recipeName += Localization.Instance["AutoPolicies_Trigger_Enroll"];
                        break;
                    case TriggerType.Group:
                        recipeName += Localization.Instance["AutoPolicies_Trigger_Group"];
                        break;
                    case TriggerType.Hello:
                        recipeName += Localization.Instance["AutoPolicies_Trigger_Hello"];
                        break;
                    case TriggerType.Change:
                        recipeName += Localization.Instance["AutoPolicies_Trigger_Change"];
                        break;
                }
            }

            // A missing recipe gives an empty string, never null. For example, an Enroll recipe
            // whose localized text is "Enroll" gives "Enroll - " followed by CreateDate in the
            // current thread's culture, so the date format depends on the caller's thread.
            return recipeInfo == null ? string.Empty : $"{recipeName} - {recipeInfo.CreateDate.ToString(System.Threading.Thread.CurrentThread.CurrentCulture)}";
        }

        /// <summary>
        /// Gets the existing recipes for trigger type.
        /// </summary>
        /// <param name="triggerType">Type of the trigger.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public virtual IList<RecipePoco> GetExistingRecipesForTriggerType(TriggerType triggerType)
        {
            // Unlike GetAllEnableWithTriggerType, there is no Enable filter here, so disabled
            // recipes of the given trigger type are also returned.
            TrigActSettingsPoco trigActSettingsPoco = null;
            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.TriggerSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Trigger)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)triggerType)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets all for view.
        /// </summary>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetAllForView()
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // Conformity and Schedule triggers and hidden recipes are excluded. Any other trigger
            // type, including one added later to TriggerType, appears in the view list.
            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.TriggerSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Trigger)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting != (int)TriggerType.Conformity)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting != (int)TriggerType.Schedule)
                          .And(x => !x.Hidden)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets all with template.
        /// </summary>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetAllWithTemplate()
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // JoinQueryOver moves the query onto the joined action setting, so the And clauses
            // filter settings, yet List<RecipePoco> still returns recipes. DistinctRootEntity then
            // removes repeated recipes in memory, after the SQL has run.
            return session.QueryOver<RecipePoco>()
                          .JoinQueryOver(x => x.ActionsSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Action)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ActionType.Application)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets all with conformity.
        /// </summary>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetAllWithConformity()
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // Same pattern as GetAllWithTemplate, applied to condition settings of the Conformity
            // kind instead of Application actions.
            return session.QueryOver<RecipePoco>()
                          .JoinQueryOver(x => x.ConditionSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Condition)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ConditionType.Conformity)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets the recipes with conformity.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetRecipeWithConformity(int id)
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // This narrows GetAllWithConformity to conformity conditions whose TemplateId equals
            // the given id.
            return session.QueryOver<RecipePoco>()
                          .JoinQueryOver(x => x.ConditionSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Condition)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ConditionType.Conformity)
                          .And(() => trigActSettingsPoco.TemplateId == id)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets the recipes with rule.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetRecipeWithRule(int id)
        {
            // Two separate aliases are needed because the action settings and the condition
            // settings are joined independently in the same query.
            TrigActSettingsPoco trigActSettingsPoco = null;
            TrigActSettingsPoco trigConditionSettingsPoco = null;

            // The action join is inner and the condition join is left, so a recipe without
            // conditions can still match through its action. A recipe with no action setting is
            // never returned, even when its condition matches. For id 7, a recipe qualifies
            // through a FileDeployment action with TemplateId 7 or through a Rule condition with
            // TemplateId 7.
            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.ActionsSetting, () => trigActSettingsPoco)
                          .Left.JoinAlias(x => x.ConditionSetting, () => trigConditionSettingsPoco)
                          .Where(() => (trigActSettingsPoco.Type == TypeSetting.Action && trigActSettingsPoco.TypeTrigActSetting == (int)ActionType.FileDeployment && trigActSettingsPoco.TemplateId == id)
                                || (trigConditionSettingsPoco.Type == TypeSetting.Condition && trigConditionSettingsPoco.TypeTrigActSetting == (int)ConditionType.Rule && trigConditionSettingsPoco.TemplateId == id))
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets the recipe with template.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetRecipeWithTemplate(int id)
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // This narrows GetAllWithTemplate to Application actions whose TemplateId equals the
            // given id.
            return session.QueryOver<RecipePoco>()
                          .JoinQueryOver(x => x.ActionsSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Action)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ActionType.Application)
                          .And(() => trigActSettingsPoco.TemplateId == id)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets the recipe with group.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetRecipeWithGroup(int id)
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // The id is compared with the TemplateId of GroupMembership actions, so only recipes
            // acting on that id are returned.
            return session.QueryOver<RecipePoco>()
                          .JoinQueryOver(x => x.ActionsSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Action)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ActionType.GroupMembership)
                          .And(() => trigActSettingsPoco.TemplateId == id)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets all with deploy rule.
        /// </summary>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public virtual IList<RecipePoco> GetAllWithDeployRule()
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            TrigActSettingsPoco trigConditionSettingsPoco = null;

            // The Type tests and the TypeTrigActSetting tests are separate OR pairs joined by AND.
            // A row passes when either Type matches and either type value matches. For example, a
            // FileDeployment action passes whatever the condition is, and so does any action
            // setting joined with a Rule condition.
            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.ActionsSetting, () => trigActSettingsPoco)
                          .Left.JoinAlias(x => x.ConditionSetting, () => trigConditionSettingsPoco)
                          .Where(() => trigActSettingsPoco.Type == TypeSetting.Action
                                    || trigConditionSettingsPoco.Type == TypeSetting.Condition)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ActionType.FileDeployment
                                    || trigConditionSettingsPoco.TypeTrigActSetting == (int)ConditionType.Rule)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets all action with group.
        /// </summary>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetAllActionWithGroup()
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // Same as GetRecipeWithGroup, but with no TemplateId filter, so recipes with any
            // GroupMembership action are returned.
            return session.QueryOver<RecipePoco>()
                          .JoinQueryOver(x => x.ActionsSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Action)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)ActionType.GroupMembership)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets all trigger with group.
        /// </summary>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetAllTriggerWithGroup()
        {
            TrigActSettingsPoco trigActSettingsPoco = null;
            // This uses JoinAlias on the trigger setting but still applies DistinctRootEntity,
            // like the queries on action and condition settings.
            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.TriggerSetting, () => trigActSettingsPoco)
                          .And(() => trigActSettingsPoco.Type == TypeSetting.Trigger)
                          .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)TriggerType.Group)
                          .TransformUsing(Transformers.DistinctRootEntity)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Returns recipes that have a Group-type condition setting. Unlike GetAllWithConformity,
        /// no DistinctRootEntity transform is applied.
        /// </summary>
        public IList<RecipePoco> GetRecipesWithConditions()
        {
            // Inside the lambdas, ConditionSetting refers to this local alias, while
            // x.ConditionSetting refers to the recipe property of the same name.
            TrigActSettingsPoco ConditionSetting = null;

            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.ConditionSetting, () => ConditionSetting)
                          .And(() => ConditionSetting.Type == TypeSetting.Condition)
                          .And(() => ConditionSetting.TypeTrigActSetting == (int)ConditionType.Group)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Uses the same filter as GetRecipeWithConformity, conformity conditions with a matching
        /// TemplateId, but through JoinAlias and without the distinct-root transform.
        /// </summary>
        public IList<RecipePoco> GetRecipesWithConformityTemplate(int templateId)
        {
            TrigActSettingsPoco ConditionSetting = null;

            return session.QueryOver<RecipePoco>()
                          .JoinAlias(x => x.ConditionSetting, () => ConditionSetting)
                          .And(() => ConditionSetting.Type == TypeSetting.Condition)
                          .And(() => ConditionSetting.TypeTrigActSetting == (int)ConditionType.Conformity)
                          .And(() => ConditionSetting.TemplateId == templateId)
                          .List<RecipePoco>();
        }

        /// <summary>
        /// Gets the existing recipes for trigger type and name.
        /// </summary>
        /// <param name="triggerType">Type of the trigger.</param>
        /// <param name="recipeName">Name of the recipe.</param>
        /// <returns>IList&lt;RecipePoco&gt;</returns>
        public IList<RecipePoco> GetExistingRecipesForTriggerTypeAndName(TriggerType triggerType, string recipeName)
        {
            // Unlike GetExistingRecipesForTriggerType, this adds an SQL equality test on Name, so
            // only recipes of that trigger type with exactly this name are returned.
            TrigActSettingsPoco trigActSettingsPoco = null;
            return session.QueryOver<RecipePoco>()
                        .JoinAlias(x => x.TriggerSetting, () => trigActSettingsPoco)
                        .And(() => trigActSettingsPoco.Type == TypeSetting.Trigger)
                        .And(() => trigActSettingsPoco.TypeTrigActSetting == (int)triggerType)
                        .And(x => x.Name == recipeName)
                        .List<RecipePoco>();
        }
    }
}
