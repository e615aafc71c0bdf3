/*
 * Maps conformity templates to table wp_conformity_template with Fluent NHibernate. Scalar
 * properties become columns of the same name. The template owns its child properties through a
 * cascading collection, while its category and granted groups are only referenced and must already
 * be stored.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Conformity
{
    /// <summary>
    /// Mapping property to the corresponding conformity template table in database
    /// </summary>
    internal sealed class ConformityTemplateMap : ClassMap<ConformityTemplatePoco>
    {
        #region Constants

        /// <summary>
        /// Suffix of columns
        /// </summary>
        private const string Suffixe = "conformity_template";

        #endregion

        #region Constructor

        public ConformityTemplateMap()
        {
            Table("wp_conformity_template");
            Id(x => x.Id);
            // Loaded lazily through Category_Id. With Cascade.None, saving or deleting a template
            // never saves or deletes the category.
            References(o => o.Category).Column("Category_Id").Cascade.None().LazyLoad();
            Map(x => x.Description);
            Map(x => x.Name);
            Map(x => x.Disabled);

            // AllDeleteOrphan saves and deletes properties with their template, and deletes a
            // property once it is removed from the collection.
            HasMany(l => l.Properties)
                .KeyColumn("conformity_template_Id")
                .Cascade.AllDeleteOrphan()
                .LazyLoad();

            // Only rows of the join table are written, so granted groups must be persisted first.
            HasManyToMany(x => x.GroupsGranted)
                .Table("wp_conformity_groups_granted")
                .ParentKeyColumn("conformity_template_id")
                .ChildKeyColumn("group_manual_id")
                .Cascade.None().LazyLoad();
            
        }

        #endregion
    }
}
