using System;
using System.Linq.Expressions;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Mapping.Tasks
{
    /// <summary>
    /// Defines how to persist <see cref="CategoryPoco"/> with NHibernate.
    /// </summary>
    internal sealed class CategoryMap : ClassMap<CategoryPoco>
    {
        /// <summary>
        /// Text suffixe utilisé pour effectuer des toString
        /// </summary>
        private const string suffixe = "category";

        /// <summary>
        /// Constructeur
        /// </summary>
        public CategoryMap()
        {
            // NbTemplates is a read-only formula re-run on each load: it counts this category's
            // templates whose task is not removed, so a Removed value of NULL or 0 both count.
            // Name must be unique, so saving a second category with the same name fails at the
            // database.
            Table("wp_category");

            /*********************
             * identifier        *
             *********************/

            this.Id(x => x.Id);

            /*************************
             * Champs en lecture/ecr *
             *************************/
            Map(x => x.Name).Not.Nullable().Unique().Length(512);
            /*************************
             * Champs en lecture *
             *************************/
            this.Map(x => x.NbTemplates).Formula(@"(
                SELECT COUNT(template.TaskPoco_id) 
                FROM wp_task_template template 
				JOIN wp_task task on task.Id = template.TaskPoco_id
                WHERE template.Category_Id = Id
                AND NOT (task.Removed = 1)
            )");
        }
    }
}
