/*
 * Reads and bulk-deletes the per-user notification links (UserNotificationPoco rows, each tying a
 * user to a NotificationPoco) through the NHibernate session that the repository inherits from
 * DaoBase. Nearly every query joins a link to its notification under the alias variable
 * "notification" and filters on the user and on notification columns. It then returns the link
 * rows, projects the notification itself, or projects grouped or distinct scalar columns. RecipeId
 * splits the data: a non-zero value marks a recipe notification, and most non-recipe queries
 * filter on RecipeId 0 and narrow by trigger type, publisher, target or target group. The two
 * delete methods run HQL bulk statements.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Common.AutomaticPolicies;

using FluentNHibernate.Automapping;

using NHibernate;
using NHibernate.Transform;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Criterion.Lambda;

using Miletia.Manager.Common.Domain.Tasks;
using System.Linq;
using Miletia.Manager.Common.Domain;

namespace Miletia.Dao.Repository.WebManager
{
    /// <summary>
    /// Repository for UserNotificationPoco entities with int keys; every query here starts from the
    /// link entity and not from NotificationPoco.
    /// </summary>
    public class DaoUserNotification : DaoBase<UserNotificationPoco, int>
    {
        public DaoUserNotification(DaoTransaction transaction, ILogger logger) : base(transaction, logger) { }
        public DaoUserNotification(DaoTransaction transaction) : base(transaction, null) { }

        public virtual UserNotificationPoco Get(UserPoco user, int notificationId)
        {
            // Matches the link through its user reference and the notification's id.
            // SingleOrDefault yields null when the user has no link to that notification, and
            // NHibernate throws if more than one row matches.
            return session.QueryOver<UserNotificationPoco>().Where(x => x.User == user && x.Notification.Id == notificationId).SingleOrDefault();
        }

        public virtual IList<NotificationPoco> GetNotificationsWithRecipe(UserPoco user, int recipeId)
        {
            // Declared only so the lambdas can name the join alias; QueryOver reads the expression
            // and never dereferences the null value.
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == recipeId).And(() => notification.RecipeId != 0).OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        /// <summary>
        /// Same query as the overload above without the recipe filter, so it returns every recipe
        /// notification of the user, newest first.
        /// </summary>
        public virtual IList<NotificationPoco> GetNotificationsWithRecipe(UserPoco user)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.RecipeId != 0).OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        public virtual IList<TriggerType> GetTriggerTypesForUser(UserPoco user)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(                                   
                     Projections.Group( () => notification.Type)
                )
                .Where(x => x.User == user).And(() => notification.RecipeId == 0)
                .OrderBy(Projections.Max(Projections.Property(() => notification.CreationDate))).Desc
                .List<TriggerType>();
        }

        public virtual IList<NotificationsPublisherDetails> GetPublishersForUserAndType(UserPoco user, TriggerType triggerType)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(
                     Projections.Alias(Projections.GroupProperty(Projections.Property(() => notification.PublisherType)), "Type"),
                     Projections.Alias(Projections.GroupProperty(Projections.Property(() => notification.PublisherId)), "Id"),
                     Projections.Alias(Projections.Count(Projections.Property(() => notification.Id)), "Count")
                )
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.Type == (int)triggerType)
                .TransformUsing(Transformers.AliasToBean<NotificationsPublisherDetails>())
                .OrderBy(Projections.Max(Projections.Property(() => notification.CreationDate))).Desc
                .List<NotificationsPublisherDetails>();
        }

        /// <summary>
        /// Returns the link rows themselves, unsorted. GetNotificationsByTarget below applies the
        /// same filter but returns the notifications newest first.
        /// </summary>
        public virtual IList<UserNotificationPoco> GetByTarget(UserPoco user, TargetType targetType, int targetId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.TargetType == (int)targetType).And(() => notification.TargetId == targetId)
                .List();
        }

        public virtual IList<NotificationPoco> GetNotificationsByTarget(UserPoco user, TargetType targetType, int targetId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.TargetType == (int)targetType).And(() => notification.TargetId == targetId).OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        /// <summary>
        /// Narrows non-recipe notifications to one trigger type and one publisher, newest first.
        /// </summary>
        public virtual IList<NotificationPoco> GetNotificationsByPublisherForUserWithType(UserPoco user, TriggerType triggerType, PublisherType publisherType, int publisherId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.Type == (int)triggerType).And(() => (int)notification.PublisherType == (int)publisherType).And(() => notification.PublisherId == publisherId).OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        /// <summary>
        /// Matches notifications that share type and publisher with the given one and were created
        /// at or before it. The given notification itself is included when the user holds a link to
        /// it.
        /// </summary>
        public virtual IList<UserNotificationPoco> GetBySameNotifications(UserPoco user, NotificationPoco notificationPoco)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.Type == (int)notificationPoco.Type).And(() => (int)notification.PublisherType == (int)notificationPoco.PublisherType).And(() => notification.PublisherId == notificationPoco.PublisherId).And(() => notification.CreationDate <= notificationPoco.CreationDate)
                .List();
        }

        public virtual IList<NotificationPoco> GetSameNotifications(UserPoco user, NotificationPoco notificationPoco)
        {
            NotificationPoco notification = null;
            // QueryOver collects all builder calls into a single query, so calling OrderBy before
            // Where still sorts the filtered result.
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .OrderBy(() => notification.CreationDate).Desc
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.Type == (int)notificationPoco.Type).And(() => (int)notification.PublisherType == (int)notificationPoco.PublisherType).And(() => notification.PublisherId == notificationPoco.PublisherId).And(() => notification.CreationDate <= notificationPoco.CreationDate)
                .List<NotificationPoco>();
        }

        /// <summary>
        /// Unlike GetSameNotifications, the history is matched by target type and id instead of
        /// trigger type and publisher, again limited to items created at or before the given
        /// notification.
        /// </summary>
        public virtual IList<NotificationPoco> GetHistoryNotificationsForUser(UserPoco user, NotificationPoco notificationPoco)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == 0).And(() => (int)notification.TargetType == (int)notificationPoco.TargetType).And(() => notification.TargetId == notificationPoco.TargetId).And(() => notification.CreationDate <= notificationPoco.CreationDate)
                .OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        /// <summary>
        /// No user restriction: returns the links of every user for the target.
        /// </summary>
        public virtual IList<UserNotificationPoco> GetFromTarget(TargetType targetType, int targetId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Where(() => notification.RecipeId == 0).And(() => (int)notification.TargetType == (int)targetType).And(() => notification.TargetId == targetId)
                .List();
        }

        /// <summary>
        /// Works across all users. As in GetNotificationsWithRecipe, a recipeId of 0 matches
        /// nothing.
        /// </summary>
        public virtual IList<UserNotificationPoco> GetFromRecipe(int recipeId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Where(() => notification.RecipeId == recipeId).And(() => notification.RecipeId != 0)
                .List();
        }

        public void DeleteAllFromUser(int userId)
        {
                // HQL bulk delete: it runs immediately against the database and does not update
                // link entities already loaded into the session.
                var sqlQry = "delete from UserNotificationPoco notif where notif.User.Id = :userId";
                var qry = session.CreateQuery(sqlQry).SetParameter("userId", userId);
                qry.ExecuteUpdate();
        }

        //leave try / catch it's a race condition waiting to happen
        public void DeleteAllForOlderNotification(int notificationId, out long userNotificationsDeleted)
        {
            try
            {
                // Removes the links of every user whose notification id is less than or equal to
                // notificationId.
                var sqlQry = "delete from UserNotificationPoco notif where notif.Notification.Id <= :notificationId;";
                var qry = session.CreateQuery(sqlQry).SetParameter("notificationId", notificationId);
                userNotificationsDeleted = qry.ExecuteUpdate();
            }
            catch (Exception)
            {
                // Any exception is swallowed and the out count is set to 0, so a caller sees the
                // same value for a failure as for nothing deleted.
                userNotificationsDeleted = 0;
            }
        }

        public IList<UserNotificationPoco> GetAllForWeeklyReport(UserPoco user, DateTime from, DateTime to)
        {
            NotificationPoco notification = null;

            var query = session.QueryOver<UserNotificationPoco>();

            // The builder calls change the query object itself, so the List call below runs with
            // these restrictions even though the return value of this chain is discarded.
            query
                .JoinAlias(x => x.Notification, () => notification)
                .Where(Restrictions.Between(Projections.Property(() => notification.CreationDate), from, to))
                .And(x => x.User == user)
                .And(() => notification.Hidden == false);

            return query.List();
        }

        // ================================ GET TARGET GROUPS ================================ //
        public virtual IList<int> GetTargetGroupsForUser(UserPoco user)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(Projections.Distinct(Projections.Property(() => notification.TargetGroup)))
                .Where(x => x.User == user).And(() => notification.TargetGroup != 0)
                .List<int>();
        }

        public virtual IList<UserNotificationPoco> GetByTargetGroupForUser(UserPoco user, int groupId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Where(x => x.User == user).And(() => notification.TargetGroup == groupId)
                .List();
        }

        public virtual IList<NotificationPoco> GetNotificationsByTargetGroupForUser(UserPoco user, int groupId)
        {
            NotificationPoco notification = null;
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.TargetGroup == groupId).OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        public virtual IList<int> GetRecipeIdsForUser(UserPoco user)
        {
            NotificationPoco notification = null;
            // Distinct non-zero recipe ids across the user's notifications; each id can be passed
            // to GetNotificationsWithRecipeForUser or GetByRecipe.
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(Projections.Distinct(Projections.Property(() => notification.RecipeId)))
                .Where(x => x.User == user).And(() => notification.RecipeId != 0)
                .List<int>();
        }

        public virtual IList<NotificationPoco> GetNotificationsWithRecipeForUser(UserPoco user, int recipeId)
        {
            NotificationPoco notification = null;
            // Differs from GetNotificationsWithRecipe(user, recipeId) because there is no RecipeId
            // != 0 check. A call with recipeId 0 therefore returns all of the user's non-recipe
            // notifications, newest first, rather than an empty list.
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Select(x => x.Notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == recipeId).OrderBy(() => notification.CreationDate).Desc
                .List<NotificationPoco>();
        }

        public virtual IList<UserNotificationPoco> GetByRecipe(UserPoco user, int recipeId)
        {
            NotificationPoco notification = null;
            // As above, recipeId 0 selects every non-recipe link of the user, and the rows come
            // back unsorted.
            return session.QueryOver<UserNotificationPoco>()
                .JoinAlias(x => x.Notification, () => notification)
                .Where(x => x.User == user).And(() => notification.RecipeId == recipeId)
                .List();
        }
    }
}
