using System.Linq.Expressions;
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Tasks
{
    /// <summary>
    /// Defines how to persist <see cref="TaskRecurrentPoco"/> with NHibernate.
    /// </summary>
    internal sealed class TaskRecurrentMap : SubclassMap<TaskRecurrentPoco>
    {
        /// <summary>
        /// Text suffixe utilisé pour effectuer des toString
        /// </summary>
        private const string suffixe = "task_recurrent";

        /// <summary>
        /// Constructeur
        /// </summary>
        public TaskRecurrentMap()
        {
            // Subclass table joined to the parent task table by key; a recurring task row exists
            // only alongside its wp_task row.
            Table("wp_task_recurrent");

            // SaveUpdate saves a new configuration along with the task, but deleting the task
            // leaves the configuration row in place.
            References(x => x.Configuration).Column("Configuration_Id").Cascade.SaveUpdate();


        }

    }
}
