/*
 * Links one user to one notification, with equality and hashing defined by that pair.
 */
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    [DataContract(Name = "notificationUser"), KnownType(typeof(UserPoco)), KnownType(typeof(NotificationPoco))]
    public class UserNotificationPoco : Entity
    {
        #region members

        /// <summary>
        /// The user the notification is addressed to
        /// </summary>
        public virtual UserPoco User { get; set; }

        /// <summary>
        /// The notification
        /// </summary>
        public virtual NotificationPoco Notification { get; set; }

        public override bool Equals(object obj)
        {
            bool ret = false;
            if (obj is UserNotificationPoco)
            {
                var other = obj as UserNotificationPoco;
                // Compares both sides with ==, which is reference equality unless UserPoco or
                // NotificationPoco overload the operator.
                ret = this.User == other.User && this.Notification == other.Notification;
            }
            return ret;
        }

        public override int GetHashCode()
        {
            // Hashes the joined ToString texts with a "|" separator; a null side adds an empty
            // string, so a pair with both null still hashes.
            return (this.User?.ToString() + "|" + this.Notification?.ToString()).GetHashCode();
        }

        #endregion
    }
}
