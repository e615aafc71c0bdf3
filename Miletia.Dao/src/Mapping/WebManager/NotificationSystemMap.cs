/*
 * Maps a system notification to wp_notif_system with a creation date, category and type. Agent,
 * task, policy and incident ids are plain columns named after their underscored properties, so no
 * foreign keys or related entities are mapped.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    internal class NotificationSystemMap : ClassMap<NotificationSystemPoco>
    {
        internal const string suffixe = "notif_system";

        public NotificationSystemMap()
        {
            Table("wp_notif_system");

            Id(x => x.Id);

            SchemaUtils.CustomDateTime(Map(x => x.CreateDate));
            Map(x => x.Agent_Id);
            Map(x => x.Category);
            Map(x => x.Type);
            Map(x => x.Task_Id);
            Map(x => x.Policy_Id);
            Map(x => x.Incident_Id);
        }
    }
}
