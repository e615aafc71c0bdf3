/*
 * Reads scheduling configurations through the NHibernate session of the transaction-bound base
 * DAO. Interval and cron configurations each get a paged, filtered, sorted list method and a
 * matching count method, built the same way: restrict by entity type, apply an optional status
 * filter, apply optional ordering, then page. The list methods take the filter codes "1", "2" and
 * "3", while the count methods take "Enabled", "Disabled" and "Ended". A caller pairing a list
 * with its count must pass the value each method expects.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Dao.Repository.Scheduling
{
    public class DaoSchedulingConfiguration : DaoBase<SchedulingConfiguration, int>, IDaoSchedulingConfiguration
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transaction">transaction</param>
        public DaoSchedulingConfiguration(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Init the query for the current entity
        /// </summary>
        /// <returns>query</returns>
        new private IQueryOver<T, T> InitQuery<T>() where T : SchedulingConfiguration
        {
            // The new modifier hides an inherited InitQuery of the same signature. The T
            // constraint lets the interval and cron subtypes be queried directly, so their lambdas
            // are typed to the subtype.
            return session.QueryOver<T>();
        }

        public IList<SchedulingConfiguration> GetEnabledNotExpired()
        {
            // A null EndDate counts as open-ended and so as not expired. InitQuery() has no type
            // argument, and T cannot be inferred from an empty argument list, so this call binds
            // to an inherited non-generic InitQuery rather than the generic one above.
            return
                InitQuery()
                    .Where(
                        x =>
                            (x.EndDate == null || x.EndDate > DateTime.UtcNow))
                    .And(x => x.Enabled).
                    List();
        }

        /// <summary>
        /// A start or size of 0 means no offset or no limit. An empty or whitespace filter or sidx
        /// skips filtering or ordering.
        /// </summary>
        public IList<SchedulingIntervalConfiguration> GetIntervalConfigurations(EntityType entityType, int start = 0,
            int size = 0,
            string filter = "", string sidx = "", string sord = "")
        {

            var q = InitQuery<SchedulingIntervalConfiguration>().
                Where(x => x.EntityType == entityType);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // "1" keeps enabled rows whose EndDate is still ahead, "2" keeps disabled rows
                // whose EndDate is ahead, and "3" keeps rows whose EndDate has passed. A row with
                // a null EndDate fails all three SQL comparisons, so any of these codes drops it,
                // and a row ending exactly now matches none of them. Any other code applies no
                // filter.
                switch (filter)
                {
                    case "1":
                        q = q.Where(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "2":
                        q = q.WhereNot(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "3":
                        q = q.Where(x => x.EndDate < DateTime.UtcNow);
                        break;
                    default:
                        break;
                }
            }

            if (!string.IsNullOrWhiteSpace(sidx))
                switch (sidx)
                {
                    case "StartDate":
                        q = sord == "asc" ? q.OrderBy(x => x.StartDate).Asc : q.OrderBy(x => x.StartDate).Desc;
                        break;
                    case "EndDate":
                        q = sord == "asc" ? q.OrderBy(x => x.EndDate).Asc : q.OrderBy(x => x.EndDate).Desc;
                        break;
                    case "Status":
                        q = sord == "asc" ? q.OrderBy(x => x.Enabled).Asc : q.OrderBy(x => x.Enabled).Desc;
                        break;
                    default:
                        break;
                }

            var query = q;

            // Paging comes after filtering and ordering, so start 20 with size 10 returns the 21st
            // to 30th rows of the sorted, filtered set.
            if (start != 0)
                query.Skip(start);
            if (size != 0)
                query.Take(size);

            return query.List();
        }

        /// <summary>
        /// Takes named filters instead of the numeric codes of GetIntervalConfigurations, with the
        /// same conditions, and applies no ordering or paging.
        /// </summary>
        public int CountIntervalConfigurations(EntityType entityType, string filter = "")
        {
            var q = InitQuery<SchedulingIntervalConfiguration>().Where(x => x.EntityType == entityType);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                switch (filter)
                {
                    case "Enabled":
                        q = q.Where(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "Disabled":
                        q = q.WhereNot(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "Ended":
                        q = q.Where(x => x.EndDate < DateTime.UtcNow);
                        break;
                    default:
                        break;
                }
            }

            return q.RowCount();
        }

        /// <summary>
        /// Queries the base SchedulingConfiguration type, so it matches either subtype by
        /// Identifier. It returns null when no row matches.
        /// </summary>
        public SchedulingConfiguration Get(Guid identifier)
        {
            return InitQuery<SchedulingConfiguration>().Where(x => x.Identifier == identifier).SingleOrDefault();
        }

        /// <summary>
        /// Follows the same flow as GetIntervalConfigurations, but for cron configurations, and
        /// start and size have no defaults here.
        /// </summary>
        public IList<SchedulingCronConfiguration> GetCronConfigurations(EntityType entityType, int start, int size,
            string filter = "",
            string sidx = "", string sord = "")
        {
            var q = InitQuery<SchedulingCronConfiguration>().Where(x => x.EntityType == entityType);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                switch (filter)
                {
                    case "1":
                        q = q.Where(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "2":
                        q = q.WhereNot(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "3":
                        q = q.Where(x => x.EndDate < DateTime.UtcNow);
                        break;
                    default:
                        break;
                }
            }

            if (!string.IsNullOrWhiteSpace(sidx))
                switch (sidx)
                {
                    case "StartDate":
                        q = sord == "asc" ? q.OrderBy(x => x.StartDate).Asc : q.OrderBy(x => x.StartDate).Desc;
                        break;
                    case "EndDate":
                        q = sord == "asc" ? q.OrderBy(x => x.EndDate).Asc : q.OrderBy(x => x.EndDate).Desc;
                        break;
                    case "Status":
                        q = sord == "asc" ? q.OrderBy(x => x.Enabled).Asc : q.OrderBy(x => x.Enabled).Desc;
                        break;
                    default:
                        break;
                }

            var query = q;

            if (start != 0)
                query.Skip(start);
            if (size != 0)
                query.Take(size);

            return query.List();
        }

        /// <summary>
        /// Cron counterpart of CountIntervalConfigurations, using the same named filters.
        /// </summary>
        public int CountCronConfigurations(EntityType entityType, string filter = "")
        {
            var q = InitQuery<SchedulingCronConfiguration>().Where(x => x.EntityType == entityType);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                switch (filter)
                {
                    case "Enabled":
                        q = q.Where(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "Disabled":
                        q = q.WhereNot(x => x.Enabled).And(x => x.EndDate > DateTime.UtcNow);
                        break;
                    case "Ended":
                        q = q.Where(x => x.EndDate < DateTime.UtcNow);
                        break;
                    default:
                        break;
                }
            }
            return q.RowCount();
        }
    }
}
