/*
 * Links a user to a notification in wp_user_notification.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    internal sealed class UserNotificationMap : ClassMap<UserNotificationPoco>
    {
        internal const string suffixe = "user_notification";

        public UserNotificationMap()
        {
            Table("wp_user_notification");

            // The key is the pair of user and notification, stored in User_Id and Notification_Id,
            // so each pair can be linked only once.
            CompositeId()
                .KeyReference(x => x.User, "User_Id")
                .KeyReference(x => x.Notification, "Notification_Id");
        }
    }
}
