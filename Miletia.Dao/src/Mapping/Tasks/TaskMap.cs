/*
 * Maps tasks in wp_task with version-based optimistic locking, UTC date columns, an eagerly loaded
 * template source, and child collections of agent assignments and commands.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Mapping.Tasks
{
    internal sealed class TaskMap : ClassMap<TaskPoco>
    {
        internal const string suffixe = "task";

        public TaskMap()
        {
            Table("wp_task");

            /*********************
             * identifier        *
             *********************/

            this.Id(x => x.Id);
            //OptimisticLock.Version() vérifie uniquement l'attribut Version dans la requête.
            this.OptimisticLock.Version();
            // The version value is incremented on each update and checked in the WHERE clause. If
            // another session changed the row first, the update matches no row and NHibernate
            // raises a stale-state error.
            this.Version(x => x.Version);

            /*************************
                * Champs en lecture/ecr *
                *************************/

            Map(x => x.Name);
            Map(x => x.LocalizedName);
           
            Utils.SchemaUtils.AsUtcDateTime(Map(x => x.DateScheduled));
            Map(x => x.Removed);

            Utils.SchemaUtils.AsUtcDateTime(Map(x => x.DateStop));
            Map(x => x.Remaining);
            Map(x => x.State);
            Utils.SchemaUtils.AsUtcDateTime(Map(x => x.DateEnd));

            /*************************
                * champs pour les vues *
                *************************/

            HasMany(l => l.AssignedAgents).KeyColumn("task_Id").Cascade.AllDeleteOrphan().Inverse().LazyLoad();
            // AssignedAgents is inverse with delete-orphan, so dropping an entry deletes its
            // wp_task_assigned row. This collection is different: it is neither inverse nor lazy,
            // so the task side also writes task_Id on command rows when flushing.
            HasMany(l => l.Commands)
                .KeyColumn("task_Id")
                .Cascade.All()
                .Not
                .LazyLoad();
            // The template is fetched with the task. Saving a task saves or updates its template
            // but never deletes it.
            References(o => o.TemplateSource).Column("TemplateSource_Id").Cascade.SaveUpdate().Not.LazyLoad();

            Map(x => x.GroupNotification);
            Map(x => x.Acknowledgement);
            Map(x => x.Hidden);
            Map(x => x.PublisherId);
            this.Map(x => x.PublisherType);
        }
    }
}
