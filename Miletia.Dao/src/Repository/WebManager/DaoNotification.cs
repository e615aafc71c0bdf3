/*
 * Notification data access: bulk deletion by id, lookups of task-published notifications,
 * age-based selection and counting, and per-recipe run statistics.
 */
using Miletia.Manager.Common.Domain.Tasks;
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using NHibernate.Transform;

namespace Miletia.Dao.Repository.WebManager
{
	public class DaoNotification : DaoBase<NotificationPoco, int>
	{
		public DaoNotification(DaoTransaction transaction, ILogger logger) :
			base(transaction, logger)
		{
		}

		public DaoNotification(DaoTransaction transaction) : base(transaction)
		{

		}

		/// <summary>
		/// Base query keeps only notifications whose recipe exists and is not hidden; methods below
		/// call session.QueryOver directly and so skip this filter.
		/// </summary>
		protected override IQueryOver<NotificationPoco, NotificationPoco> InitQuery()
		{
			NotificationPoco dbNotification = null;

			// Correlated subquery: dbNotification is an alias bound by the outer query, so each
			// notification's RecipeId is compared against RecipePoco ids.
			var recipeQuery = QueryOver.Of<RecipePoco>()
				.Select(x => x.Id)
				.Where(x => x.Id == dbNotification.RecipeId && !x.Hidden)
				;
			return session.QueryOver(() => dbNotification)
				.WithSubquery.WhereExists(recipeQuery);

		}

		/// <summary>
		/// Bulk HQL delete of every notification with Id up to and including notificationId, e.g.
		/// 500 removes ids 1..500.
		/// </summary>
		public void DeleteAllForOlderNotification(int notificationId, out long userNotificationsDeleted)
		{
			string deleteNotifQuery;
			try
			{
				deleteNotifQuery = "delete from NotificationPoco notif where notif.Id <= " + notificationId + ";";
				var query = session.CreateQuery(deleteNotifQuery);
				// ExecuteUpdate returns the number of NotificationPoco rows removed, which is what
				// the out parameter reports.
				userNotificationsDeleted = query.ExecuteUpdate();
			}
			catch (Exception)
			{
				// On any exception the out count is set to 0 and nothing is rethrown.
				userNotificationsDeleted = 0;
				return;
			}

		}

		public IList<NotificationPoco> GetByType(TriggerType type)
		{
			return session.QueryOver<NotificationPoco>().Where(x=>x.Type==type).
							 List() ;
		}

		/// <summary>
		/// Only notifications with RecipeId 0 qualify; the newest by CreationDate for that task is
		/// returned, or null.
		/// </summary>
		public NotificationPoco GetNotificationTaskPublished(int taskId)
		{
			return session.QueryOver<NotificationPoco>()
							.Where(x => x.Type == TriggerType.TaskPublished)
							.Where(x => x.RecipeId == 0)
							.And(x => x.TargetId == taskId)
							.OrderBy(x => x.CreationDate).Desc
							.Take(1)
							.SingleOrDefault()
						;
		}

		public NotificationPoco GetMaintenanceTaskPublishedNotification(int ruleId, DateTime incidentStart)
		{

			var notificationIncidentStart=DateTime.SpecifyKind(incidentStart, DateTimeKind.Utc);
			// Matches creation dates within 30 seconds either side of incidentStart, e.g. 12:00:00
			// matches 11:59:30 through 12:00:30.
			var incidentStartForEnd = incidentStart.AddSeconds(30);
			var incidentStartForBegin = incidentStart.AddSeconds(-30);

			return session.QueryOver<NotificationPoco>().Where(x => x.Type == TriggerType.TaskPublished).
			And(x => x.PublisherType == PublisherType.MaintenanceRules).
			And(x => x.PublisherId == ruleId).
			And(x => x.CreationDate.IsBetween(incidentStartForBegin).And(incidentStartForEnd)).
				SingleOrDefault() 
				;

		}

	
       /// <summary>
       /// Sorting descending then taking one returns the newest notification created before the
       /// cutoff, not the oldest.
       /// </summary>
       public NotificationPoco GetFirstNotificationOlderThan(TimeSpan fromDays)
        {
            return session.QueryOver<NotificationPoco>()
                            .Where(x => x.CreationDate < DateTime.Now.Subtract( fromDays))
                            .OrderBy(x => x.CreationDate).Desc
                            .Take(1).SingleOrDefault();
        }


        /// <summary>
        /// Cutoff starts from midnight today, unlike the DateTime.Now cutoff above; 7 days means
        /// before midnight seven days ago.
        /// </summary>
        public int CountNotificationsOlderThan(TimeSpan fromDays)
        {
			return session.QueryOver<NotificationPoco>()
							.Where(x => x.CreationDate < DateTime.Today.Subtract(fromDays))
							.RowCount();
		}

        /// <summary>
        /// Counts a recipe's notifications and takes the latest CreationDate, mapped into
        /// PolicyInfo by matching alias names.
        /// </summary>
        public PolicyInfo GetPolicyInfo(int recipeId)
        {
             PolicyInfo policyInfo = null;
	
			return session.QueryOver<NotificationPoco>()
				.Where(x => x.RecipeId== recipeId)
				.SelectList(list => list
						.SelectCount(n => n.Id).WithAlias(() => policyInfo.TotalRunCount)
						.SelectMax(n => n.CreationDate).WithAlias(() => policyInfo.LastRunningDate)
					).TransformUsing(Transformers.AliasToBean<PolicyInfo>()).
				SingleOrDefault<PolicyInfo>();
		}
    }
}
