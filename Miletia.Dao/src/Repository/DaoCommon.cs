/*
 * Provides generic NHibernate data access for one entity type. DaoCommon reads both sessions from
 * a DaoTransaction and offers lookup, existence checks, filtered and paged listing, and save,
 * update, insert and delete. DaoBase adds a logger, a DaoFactory and helpers for building paged,
 * sorted and filtered queries. Every write path except Delete first runs the static group depth
 * check, which sets Level on manual groups or refuses them past depth 7. Paged listings count
 * matching rows before applying skip and take, so the count they return is the total across all
 * pages.
 */
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Groups;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miletia.Dao.Repository
{
    /// <summary>
    /// T is the mapped entity and IdT the identifier type passed to session lookups; the only state
    /// is the transaction, so every call sees whatever that transaction's session has loaded or
    /// queued.
    /// </summary>
    public abstract class DaoCommon<T, IdT>
        where T : class
    {
        /// <summary>
        /// The repository never opens or closes either session; it reads them from this transaction
        /// on every access.
        /// </summary>
        protected readonly DaoTransaction transaction;

        /// <summary>
        /// Read through on each use rather than cached, so it always reflects the transaction's
        /// current Session value.
        /// </summary>
        protected ISession session
        {
            get { return transaction.Session; }
        }

        protected IStatelessSession statelessSession
        {
            get { return transaction.StatelessSession; }
        }

        protected DaoCommon(DaoTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>
        /// Get&lt;U&gt; in DaoBase starts from this query, so an override changes the base of every
        /// query built there.
        /// </summary>
        protected virtual IQueryOver<T, T> InitQuery()
        {
            T Entity = null; //its the way to define an alias
            return this.session.QueryOver<T>(() => Entity);
        }

        /// <summary>
        /// When cacheable is true, results are marked for the query cache in the "longCache" region
        /// and can be served from it instead of the database.
        /// </summary>
        protected ICriteria GetCriteria(bool cacheable)
        {
            var criteria = this.session.CreateCriteria(typeof(T));
            if (cacheable)
            {
                criteria.SetCacheable(true);
                criteria.SetCacheRegion("longCache");
            }
            return criteria;
        }

        /// <summary>
        /// Each bound is applied only when it is above RequestLimit.MinimumValue; with MinimumValue
        /// 0, StartResult 0 and NumberResults 20 set only a maximum of 20 rows and no offset.
        /// </summary>
        protected ICriteria GetCriteriaPaginate(RequestLimit limit, bool cacheable)
        {
            var criteria = GetCriteria(cacheable);
            if (limit.StartResult > RequestLimit.MinimumValue) criteria.SetFirstResult(limit.StartResult);
            if (limit.NumberResults > RequestLimit.MinimumValue) criteria.SetMaxResults(limit.NumberResults);
            return criteria;
        }

        /// <summary>
        /// Loads by identifier through the session, returning null when no row exists.
        /// </summary>
        public virtual T Get(IdT id)
        {
            return this.session.Get<T>(id);
        }

        /// <summary>
        /// Counts rows whose identifier equals id with a row-count projection instead of loading
        /// the entity, so nothing is added to the session; the result is true when the count is
        /// above zero.
        /// </summary>
        public virtual bool Exists(IdT id)
        {
            T poco = null;
            return QueryUtils.CreateQuery<T>(() => poco)
                .Add(Restrictions.Eq(Projections.Id(), id))
                .GetExecutableCriteria(session)
                .SetProjection(Projections.RowCountInt64()).UniqueResult<long>() > 0;
        }

        /// <summary>
        /// Passes a new RequestLimit whose bounds are 0, so no paging applies unless MinimumValue
        /// is below zero; the count is discarded.
        /// </summary>
        public virtual IList<T> GetAll()
        {
            int count;
            return GetAll(new RequestLimit(), out count);
        }

        /// <summary>
        /// Turns the lambda into a criteria restriction and lists every match, with no paging,
        /// sorting or caching.
        /// </summary>
        public virtual IList<T> GetAll(System.Linq.Expressions.Expression<Func<T, bool>> expression)
        {
            var where = Restrictions.Where(expression);
            return session.CreateCriteria<T>()
                .Add(where).List<T>();
        }

        /// <summary>
        /// Applies the filter, then the sort, and counts before paging, so count is the filtered
        /// total. For example, 53 matching rows with StartResult 40 and NumberResults 20 give a
        /// count of 53 and a list of 13.
        /// </summary>
        public IList<T> GetAll(RequestLimit limit, out int count, string sidx = null, string sord = null, Miletia.Manager.Common.Domain.WebManager.JsonFilter filter = null)
        {
            IList<T> list;
            var query = session.QueryOver<T>();

            if (filter != null)
            {
                query.QueryFromRequest(filter);
            }

            if (!string.IsNullOrEmpty(sidx))
            {
                // Sorts ascending when sord is null, empty or exactly "asc"; any other value,
                // including "ASC", sorts descending.
                bool orderAsc = string.IsNullOrEmpty(sord) || sord == "asc";
                query.OrderBy(sidx, orderAsc);
            }

            count = query.RowCount();

            // With no matches the second round trip is skipped and an empty list is returned.
            if (count > 0)
            {
                if (limit.StartResult > RequestLimit.MinimumValue)
                {
                    query.Skip(limit.StartResult);
                }
                if (limit.NumberResults > RequestLimit.MinimumValue)
                {
                    query.Take(limit.NumberResults);
                }
                list = query.List<T>();
            }
            else
            {
                list = new List<T>(0);
            }

            query.Clean();

            Logger.GetLogger(this).Debug("Gets all {0}. Return '{1}' {0}.", typeof(T).Name, list.Count);

            return list;
        }

        /// <summary>
        /// Validation runs before the session sees the entity, so a group that is too deep throws
        /// and is never queued.
        /// </summary>
        public virtual void SaveOrUpdate(T entity)
        {
            ValidateStaticGroupDepth(entity);
            session.SaveOrUpdate(entity);
            Logger.GetLogger(this).Debug("SaveOrUpdate " + typeof(T).Name + ".");
        }

        public virtual void Save(T entity)
        {
            ValidateStaticGroupDepth(entity);
            session.Save(entity);
            Logger.GetLogger(this).Debug("Save " + typeof(T).Name + ".");
        }

        public virtual void FlushSession()
        {
            session.Flush();
            Logger.GetLogger(this).Debug("Flush the current session");
        }

        public virtual void Update(T entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            ValidateStaticGroupDepth(entity);
            session.Update(entity);
            Logger.GetLogger(this).Debug("Update " + typeof(T).Name + ".");
        }

        /// <summary>
        /// Writes through the stateless session, so the row is inserted without the regular session
        /// tracking the entity, unlike the other save paths here.
        /// </summary>
        public virtual void Insert(T entity)
        {
            ValidateStaticGroupDepth(entity);
            statelessSession.Insert(entity);
        }

        /// <summary>
        /// Only GroupManual instances that are not GroupActiveDirectory are checked; all other
        /// entities pass unchanged. A computed level of 7 is stored in Level, while 8 throws a
        /// LocalizedException keyed "Groups_MaxDepth_Validator".
        /// </summary>
        static void ValidateStaticGroupDepth(T entity)
        {
            var groupManual = entity as GroupManual;
            if (groupManual == null || groupManual is GroupActiveDirectory) return;
            var groupLevel = groupManual.GetStaticGroupLevel();
            if (groupLevel > 7) throw new LocalizedException("Groups_MaxDepth_Validator");
            groupManual.Level = groupLevel;
        }

        /// <summary>
        /// Delete an entity from the database
        /// </summary>
        public virtual bool Delete(T entity)
        {
            // An exception thrown by session.Delete is logged and reported as false instead of
            // propagating.
            var ret = false;
            try
            {
                session.Delete(entity);
                Logger.GetLogger(this).Debug("Delete " + typeof(T).Name + ".");
                ret = true;
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error during delete " + typeof(T).Name + ".", ex);
            }
            return ret;
        }
    }

    /// <summary>
    /// Narrows T to Entity subclasses so the helpers can rely on an integer Id.
    /// </summary>
    public abstract class DaoBase<T, IdT> : DaoCommon<T, IdT>, IDao where T : Miletia.Manager.Common.Domain.Common.Entity
    {
        #region Fields Utils

        protected DaoFactory DaoFactory;

        protected readonly ILogger logger;

        #endregion

        #region Constructors

        /// <summary>
        /// Falls back to a logger for this instance when none is passed; each repository creates
        /// its own DaoFactory.
        /// </summary>
        protected DaoBase(DaoTransaction transaction, ILogger logger = null) : base(transaction)
        {
            this.DaoFactory = new DaoFactory();

            this.logger = logger ?? Logger.GetLogger(this);
        }

        #endregion

        #region Methodes Utils

        public Type GetEntityType()
        {
            return typeof(T);
        }

        /// <summary>
        /// Starts a criteria on the alias, applies the user scope, then the breadcrumb group and
        /// device, in that order.
        /// </summary>
        protected ICriteria InitBreadcrumbQuery<U>(System.Linq.Expressions.Expression<Func<U>> alias, Miletia.Manager.Common.Domain.WebManager.UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice) where U : Miletia.Manager.Common.Domain.Config.ReadOnly.AgentGroupBasePoco
        {
            return session.CreateCriteria(alias).ApplyUserScope(alias, user).ApplyBreadcrumb(alias, breadcrumbGroup, breadcrumbDevice);
        }

        /// <summary>
        /// Counts distinct matches after filtering and before paging, so count is the total. When
        /// there are matches, it applies paging and sorting, selects only the page's ids, loads
        /// those entities in a second query and reorders them in memory to match the id list. For
        /// example, page ids [7, 3, 9] loaded back as 3, 7, 9 are sorted to 7, 3, 9. A null limit
        /// means no paging.
        /// </summary>
        protected IList<T2> FinalizeQuery<T2>(IQueryOver<T2, T2> query, Miletia.Manager.Common.Domain.WebManager.JsonFilter filters,
            out int count, RequestLimit limit, string sidx = null, string sord = null, Miletia.Manager.Common.Domain.Common.Entity entityForProjection = null) where T2 : Miletia.Manager.Common.Domain.Common.Entity
        {
            IList<T2> list = null;

            if (filters != null)
            {
                query.QueryFromRequest(filters);
            }

            count = query.CountDistinct();

            if (count > 0)
            {

                if (limit != null)
                {
                    if (limit.StartResult > RequestLimit.MinimumValue)
                    {
                        query.Skip(limit.StartResult);
                    }
                    if (limit.NumberResults > RequestLimit.MinimumValue)
                    {
                        query.Take(limit.NumberResults);
                    }
                }

                if (!string.IsNullOrEmpty(sidx))
                {
                    // Id as the secondary key keeps rows with equal sort values in a fixed order
                    // from one page to the next.
                    query.OrderBy(sidx, sord == null || sord == "asc", true, true).ThenBy("Id");
                }

                // require two request with this option
                if (entityForProjection == null)
                {
                    // Grouping by Id collapses joined rows to one id each; the WHERE IN query
                    // below returns rows in database order, hence the reorder.
                    var ids = query.SelectList(qopb => qopb.SelectGroup(x => x.Id)).List<int>();

                    list = session.QueryOver<T2>()
                        .WhereIn(x => x.Id, ids)
                        .List();

                    // Each entity sorts by the position of its id in ids, restoring the paged
                    // order.
                    list = list.OrderBy(d => ids.IndexOf(d.Id)).ToList();
                }
                else
                {
                    // The projected ids are loaded, then the results are sorted back into the
                    // order of the paged id list.
                    var ids = query.Select(Projections.GroupProperty(Projections.Property(() => entityForProjection.Id))).List<int>();

                    // The ids here come from grouping on the Id read through entityForProjection;
                    // entities are still loaded as T2 by those ids and reordered the same way.
                    list = session.QueryOver<T2>()
                        .WhereIn(x => x.Id, ids)
                        .List();

                    list = list.OrderBy(d => ids.IndexOf(d.Id)).ToList();
                }

            }
            else
            {
                list = new List<T2>();
            }
            return list;
        }

        /// <summary>
        /// if queryExtension = x => x.Where(x => x.Id > 5);
        /// it 'll result in "... WHERE this_.Id > 5 ..."
        /// </summary>
        public IList<U> Get<U>(Action<IQueryOver<T, T>> queryExtension)
        {
            // The callback changes the aliased query in place before listing; U lets it add a
            // projection and return values instead of T.
            var query = InitQuery();
            queryExtension(query);
            return query.List<U>();
        }

        /// <summary>
        /// Maps a two-letter operator code to a criterion on the projection; an unrecognised code
        /// returns null.
        /// </summary>
        protected ICriterion GetCriterion(IProjection criterionProjection, string filterOperator, object value)
        {
            ICriterion eitherCriterion = null;
            switch (filterOperator)
            {
                case "eq":
                    eitherCriterion = Restrictions.Eq(criterionProjection, value);
                    break;
                case "ne":
                    eitherCriterion = Restrictions.Not(Restrictions.Eq(criterionProjection, value));
                    break;
                case "lt":
                    eitherCriterion = Restrictions.Lt(criterionProjection, value);
                    break;
                case "le":
                    eitherCriterion = Restrictions.Le(criterionProjection, value);
                    break;
                case "gt":
                    eitherCriterion = Restrictions.Gt(criterionProjection, value);
                    break;
                case "ge":
                    eitherCriterion = Restrictions.Ge(criterionProjection, value);
                    break;
                // The bw, bn, ew, en, cn and nc cases cast value to string, so a value that is not
                // a string throws InvalidCastException.
                case "bw":
                    eitherCriterion = Restrictions.Like(criterionProjection, (string)value, MatchMode.Start);
                    break;
                case "bn":
                    eitherCriterion = Restrictions.Not(Restrictions.Like(criterionProjection, (string)value, MatchMode.Start));
                    break;
                // in and ni wrap value in a one-element array, so they test against that single
                // value, and a collection passed as value counts as one element.
                case "in":
                    eitherCriterion = Restrictions.In(criterionProjection, new object[] { value });
                    break;
                case "ni":
                    eitherCriterion = Restrictions.Not(Restrictions.In(criterionProjection, new object[] {value}));
                    break;
                case "ew":
                    eitherCriterion = Restrictions.Like(criterionProjection, (string)value, MatchMode.End);
                    break;
                case "en":
                    eitherCriterion = Restrictions.Not(Restrictions.Like(criterionProjection, (string)value, MatchMode.End));
                    break;
                case "cn":
                    {
                        // '*' becomes the SQL '%' wildcard inside the Anywhere match, so "ab*cd"
                        // becomes LIKE '%ab%cd%'.
                        eitherCriterion = Restrictions.Like(criterionProjection, ((string)value).Replace('*', '%'), MatchMode.Anywhere);
                        break;
                    }
                case "nc":
                    {
                        eitherCriterion = Restrictions.Not(Restrictions.Like(criterionProjection, ((string)value).Replace('*', '%'), MatchMode.Anywhere));
                        break;
                    }
            }
            return eitherCriterion;
        }

        #endregion
    }
}
