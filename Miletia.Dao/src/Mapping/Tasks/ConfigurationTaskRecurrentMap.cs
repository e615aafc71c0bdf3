/*
 * Maps the recurrence settings kept in wp_task_config_recurrent. Each row holds a start and stop
 * date, the Disabled and Active flags, two unit and value pairs, and links to a previous and a
 * next task. The dates go through the same SchemaUtils date helper that the command response
 * mappings use.
 */
using System.Linq.Expressions;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Tasks
{
    /// <summary>
    /// Defines how to persist <see cref="ConfigurationTaskRecurrent"/> with NHibernate.
    /// </summary>
    internal sealed class ConfigurationTaskRecurrentMap : ClassMap<ConfigurationTaskRecurrent>
    {
        /// <summary>
        /// Text suffixe utilisé pour effectuer des toString
        /// </summary>
        private const string suffixe = "task_config_recurrent";

        /// <summary>
        /// Constructeur
        /// </summary>
        public ConfigurationTaskRecurrentMap()
        {
            Table("wp_task_config_recurrent");

            /*********************
             * identifier        *
             *********************/
            this.Id(x => x.Id);

                /*************************
                * Champs en lecture/ecr *
                *************************/


            SchemaUtils.CustomDateTime(Map(x => x.DateStart));
            SchemaUtils.CustomDateTime(Map(x => x.DateStop));
            Map(x => x.Disabled);
            Map(x => x.Active);
            Map(x => x.Unit);
            Map(x => x.ValueUnit);
            Map(x => x.ExpirationUnit);
            Map(x => x.ExpirationValueUnit);

            // Cascade.All on both task links saves new previous or next tasks along with the
            // configuration. It also deletes them when the configuration is deleted.
            // TaskRecurrentMap points back at this table through Configuration_Id with SaveUpdate
            // only.
            References(x => x.PreviousTask).Column("Previous_Task_Id").Cascade.All();
            References(x => x.NextTask).Column("Next_Task_Id").Cascade.All();
        }

    }
}
