/*
 * Maps templates as a subclass whose own columns live in wp_task_template, adding a category,
 * description, dates, last publisher and granted groups. Several counters are not stored. They are
 * computed by SQL subqueries keyed on the row's TaskPoco_id inside each select that loads a
 * template, so they are read-only and reflect the tasks, rules and policies at load time.
 */
using System;
using System.Linq.Expressions;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Tasks
{
    /// <summary>
    /// Defines how to persist <see cref="TemplatePoco"/> with NHibernate.
    /// </summary>
    internal sealed class TemplateMap : SubclassMap<TemplatePoco>
    {
        /// <summary>
        /// Text suffixe utilisé pour effectuer des toString
        /// </summary>
        internal const string suffixe = "task_template";

        /// <summary>
        /// Constructeur
        /// </summary>
        public TemplateMap()
        {
            Table("wp_task_template");

            /*************************
             * Champs en lecture/ecr *
             *************************/
            References(o => o.Category).Column("Category_Id").Cascade.SaveUpdate().Not.LazyLoad();

            Map(x => x.Description);
            SchemaUtils.CustomDateTime(Map(x => x.DateCreated));
            SchemaUtils.CustomDateTime(Map(x => x.LastPublicationDate));
            Map(x => x.LastPublisherId);
            this.Map(x => x.LastPublisherType);

            // Groupes
            this.HasManyToMany<GroupManual>(x => x.GroupsGranted).Table("wp_template_groups_granted").ParentKeyColumn("task_template_id").ChildKeyColumn("group_manual_id").Cascade.SaveUpdate();

            /*************************
             * Champs en lecture *
             *************************/

            Map(x => x.Published)
                .Formula(@"(
                SELECT COUNT(task.Id) 
                FROM wp_task task 
                WHERE task.TemplateSource_Id = TaskPoco_id
            )");
            // Published above counts every task from this template, while Finished leaves out
            // states 0, 2 and 3. A task in state 5 therefore counts as published and finished but
            // not failed.
            Map(x => x.Finished)
                .Formula(@"(
                SELECT COUNT(task.Id) 
                FROM wp_task task 
                WHERE task.TemplateSource_Id = TaskPoco_id 
                AND task.State != 0 AND task.State != 2 AND task.State != 3
            )");
            // Failed counts only states 1 and 7. Finished also includes both, so Failed can never
            // exceed Finished.
            Map(x => x.Failed)
                .Formula(@"(
                SELECT COUNT(task.Id) 
                FROM wp_task task 
                WHERE task.TemplateSource_Id = TaskPoco_id 
                AND (task.State = 1 OR task.State = 7)
            )");
            // NOT (Removed = 1) leaves out rules with Removed = 1. Under SQL null logic it also
            // leaves out rules whose Removed is NULL.
            this.Map(x => x.NbMonitoringRules)
                .Formula(@"(
                SELECT count(monitoring_rule.Id) 
                FROM wp_monitoring_rule monitoring_rule 
                WHERE monitoring_rule.Template_Id = TaskPoco_id
                AND NOT (monitoring_rule.Removed = 1)
            )");
            // The count is taken over joined rows, so a recipe with two matching settings rows for
            // this template is counted twice.
            this.Map(x => x.NbAutomaticPolicy)
                .Formula(@"(
                SELECT COUNT(recipe.Id)
                FROM wp_policies_recipe recipe
                JOIN wp_policies_trigactsettings settings ON settings.Action_Id = recipe.Id
                WHERE settings.Type = 1
                AND settings.TypeTrigActSetting = 2
                AND settings.TemplateId = TaskPoco_id
            )");

            
        }

    }
}
