/*
 * Maps a notification-center entry to wp_notification_center with its creation date, type, target,
 * related recipe id, hidden flag and publisher.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    internal sealed class NotificationMap : ClassMap<NotificationPoco>
    {
        internal const string suffixe = "notification_center";

        public NotificationMap()
        {
            Table("wp_notification_center");

            Id(x => x.Id);

            SchemaUtils.CustomDateTime(Map(x => x.CreationDate));

            Map(x => x.Type);
            // Target, recipe and publisher fields are plain value columns, not references, so this
            // mapping creates no foreign keys and loads no related entities.
            Map(x => x.TargetType);
            Map(x => x.TargetId);
            Map(x => x.TargetGroup);
            Map(x => x.RecipeId);
            Map(x => x.Hidden);

            // action publisher
            Map(x => x.PublisherType);
            Map(x => x.PublisherId);
        }
    }
}
