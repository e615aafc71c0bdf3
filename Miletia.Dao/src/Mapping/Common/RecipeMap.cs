/*
 * Maps a policy recipe to wp_policies_recipe along with its action and condition setting
 * collections, a referenced trigger setting and the granted groups held in a join table. Every
 * association loads eagerly with the recipe.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Common
{
    internal sealed class RecipeMap : ClassMap<RecipePoco>
    {
        private const string suffixe = "policies_recipe";

        public RecipeMap()
        {
            Table("wp_policies_recipe");

            Id(x => x.Id);

            SchemaUtils.CustomDateTime(Map(x => x.CreateDate));
            SchemaUtils.CustomDateTime(Map(x => x.ModifiedDate).Nullable());
            Map(x => x.Enable);
            Map(x => x.Hidden);

            SchemaUtils.CustomDateTime(Map(x => x.LastRunningDate));
            Map(x => x.TotalRunCount);

            Map(x => x.Name);
            Map(x => x.Description);

            // Child rows hold Action_Id, which points back to the recipe. An item removed from the
            // collection is deleted as an orphan.
            HasMany(o => o.ActionsSetting)
                .KeyColumn("Action_Id")
                .Cascade.AllDeleteOrphan()
                .Not.LazyLoad();

            HasMany(o => o.ConditionSetting)
                .KeyColumn("Condition_Id")
                .Cascade.AllDeleteOrphan()
                .Not.LazyLoad();

            // Trigger_Id lives in the recipe row, and Cascade.All saves and deletes the trigger
            // with its recipe.
            References(o => o.TriggerSetting)
                .Column("Trigger_Id")
                .Cascade.All()
                .Not.LazyLoad();

            // Only saves and updates cascade, so deleting a recipe leaves the granted groups
            // themselves in place.
            HasManyToMany(x => x.GroupsGranted)
                .Table("wp_policies_groups_granted")
                .ParentKeyColumn("policies_recipe_id")
                .ChildKeyColumn("group_manual_id")
                .Cascade.SaveUpdate();
        }
    }
}
