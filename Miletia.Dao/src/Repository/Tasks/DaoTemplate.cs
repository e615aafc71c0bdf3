/*
 * Reads template records through an NHibernate session and narrows them by removal flag, category,
 * name, user rights, favorites or group scope. Most methods build a QueryOver or criteria query on
 * the session held by the base class and run it only at the end. Filter instead works in memory on
 * a collection that has already been loaded. Sorting by a client-supplied column and direction
 * goes through the Order extension, which maps a fixed set of column names to properties.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Repository.Tasks
{
    public class DaoTemplate : DaoBase<TemplatePoco, int>
	{
		public DaoTemplate(DaoTransaction transaction)
			: base(transaction, null)
		{
		}

		public IList<TemplatePoco> GetAllNotRemoved()
		{
			return session.QueryOver<TemplatePoco>()
				.WhereNot(x => x.Removed)
				.OrderBy(x => x.DateCreated).Asc
				.List();
		}

		public string GetNameFromId(int id)
		{
			// default
			var name = string.Empty;

			// get entity
			var template = session.QueryOver<TemplatePoco>()
				.Where(x => x.Id == id)
				.SingleOrDefault();

			// no entity
			if (template == null)
			{
				return name;
			}

			// return name
			return template.Name;
		}

		public IList<TemplatePoco> GetWithStatistics(string sidx = null, string sord = null)
		{
			// create query
			var query = session.QueryOver<TemplatePoco>()
				.WhereNot(x => x.Removed);

			// order
			if (!string.IsNullOrEmpty(sidx) && !string.IsNullOrWhiteSpace(sord))
			{
				query = query.Order(sidx, sord);
			}

			// return list
			return query.List();
		}

		/// <summary>
		/// Filtering happens in memory on the given collection, not in the database.
		/// </summary>
		public IList<TemplatePoco> Filter(ICollection<TemplatePoco> templates, UserPoco user, bool markedOnly)
		{
			IList<TemplatePoco> results = null;

			try
			{
				// filter by rights
				if (user != null)
				{
					// Keeps the templates for which IsGranted returns zero or more; negative
					// results are dropped.
					templates = templates.Where(x => ManagerCommon.IsGranted(user, x, true) >= 0).ToList();
				}

				// filter by marked
				if (user != null && markedOnly)
				{
					templates = templates.Where(x => user.FavoritesTemplates.Any(y => y.Id == x.Id)).ToList();
				}

				// save results
				results = templates.ToList();
			}
			catch (Exception ex)
			{
				results = new List<TemplatePoco>();
				Logger.GetLogger(this).Error(ex);
			}

			return results;
		}

		public IList<TemplatePoco> GetAllWithCategory(CategoryPoco category)
		{
			// create alias
			TemplatePoco template = null;

			// query
			var q = session.QueryOver<TemplatePoco>(() => template);

			// null
			if (category == null)
			{
				// A null category selects templates that have no category at all, not templates of
				// any category.
				q.And(() => template.Category == null);
			}
			// not null, join on entity
			else
			{
				// create alias
				CategoryPoco joinCategory = null;

				// where
				q.JoinAlias(() => template.Category, () => joinCategory)
					.And(() => joinCategory.Id == category.Id);
			}

			// get results
			return q.List();
		}

		public TemplatePoco GetByNameAndCategoryNotRemoved(string name, CategoryPoco category)
		{
			// create alias
			TemplatePoco template = null;

			// create query
			var q = session.QueryOver<TemplatePoco>(() => template)
				.Where(() => template.Name == name)
				.AndNot(() => template.Removed);

			// null
			if (category == null)
			{
				q.And(() => template.Category == null);
			}
			// not null, join on entity
			else
			{
				// create alias
				CategoryPoco joinCategory = null;

				// where
				q.JoinAlias(() => template.Category, () => joinCategory)
					.And(() => joinCategory.Id == category.Id);
			}

			// execute query
			return q.SingleOrDefault();
		}

		public IList<TemplatePoco> GetAllNotRemoved(UserPoco user)
		{
			// create alias
			TemplatePoco entity = null;

			// create request
			var query = QueryUtils.CreateCriteria<TemplatePoco>(session, () => entity)
				.Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false))
				.AddOrder(Order.Asc(Projections.Property(() => entity.DateCreated)));

			// user can access all groups 
			if (ManagerCommon.IsSuperAdmin(user) || ManagerCommon.CanAccessAllGroups(user))
			{
				// execute request
				return query.List<TemplatePoco>();
			}
			// user cannot access all groups
			else
			{
				// load user scope
				int[] scope = user.GetScope();

				// create alias
				GroupManual groupEntity = null;

				// restrict template to the default group or the scope
				var scopedQuery = QueryUtils.CreateCriteria<GroupManual>(query, () => entity.GroupsGranted, () => groupEntity)
					.Add(Restrictions.Disjunction()
						.Add(Restrictions.Eq(Projections.Property(() => groupEntity.Name), GroupManual.ROOT_GROUP))
						.Add(QueryUtils.In(() => groupEntity.Id, scope)))
				;

				// execute request
				return scopedQuery.List<TemplatePoco>();
			}
		}
	}

	#region Extensions

	public static class DaoTemplateExtensions
	{
		/// <summary>
		/// Column names not listed below leave the query unchanged. Any direction other than
		/// exactly "asc" sorts descending, so "ASC" gives a descending order.
		/// </summary>
		public static IQueryOver<TemplatePoco, TemplatePoco> Order(this IQueryOver<TemplatePoco, TemplatePoco> query, string sidx, string sord)
		{
			// create statement
			switch (sidx)
			{
				case "CreationDate":
					query = sord == "asc"
						? query.OrderBy(x => x.DateCreated).Asc
						: query.OrderBy(x => x.DateCreated).Desc;
					break;

				case "LastPublicationDate":
					query = sord == "asc"
						? query.OrderBy(x => x.LastPublicationDate).Asc
						: query.OrderBy(x => x.LastPublicationDate).Desc;
					break;

				case "Name":
					query = sord == "asc"
						? query.OrderBy(x => x.Name).Asc
						: query.OrderBy(x => x.Name).Desc;
					break;
			}

			return query;
		}
	}

	#endregion
}
