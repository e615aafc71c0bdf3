/*
 * Reads stored conformity template results through NHibernate, either as whole entities filtered
 * by template and agent ids or as per-template compliance counts and paged device lists for a
 * user. The user-facing methods open a PublicApiQueryScope, append its Agent fragment to the HQL,
 * let its Bind set the fragment's parameters, and dispose it when done; GetPublicDevicePage runs
 * both queries under one scope. The Get and GetAll methods use Criteria queries with no such
 * scope.
 */
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Common.Logging;
using Miletia.Dao.Models.Conformity;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Repository.Conformity
{
    public class DaoConformityTemplateResult : DaoBase<ConformityTemplateResultPoco, int>
    {
        public DaoConformityTemplateResult(DaoTransaction transaction, ILogger logger = null) : base(transaction, logger)
        {
        }

        //Public conformity summaries by template id, in one grouped query per bounded batch.
        public virtual IList<PublicConformitySummary> GetPublicSummaries(UserPoco user, int[] templateIds)
        {
            // Null or empty input returns an empty list without opening a scope.
            if (templateIds == null || templateIds.Length == 0)
            {
                return new List<PublicConformitySummary>();
            }

            using (var scope = new PublicApiQueryScope(user, session))
            {
                return GetPublicSummaries(scope, templateIds);
            }
        }

        /// <summary>
        /// Yields one summary per id that has at least one result row in scope; ids without any
        /// rows are missing from the list, not present with zero counts. A null Compliant counts
        /// toward TotalCount but not toward CompliantCount.
        /// </summary>
        private IList<PublicConformitySummary> GetPublicSummaries(PublicApiQueryScope scope, int[] templateIds)
        {
            string hql = "select result.TemplateId, count(result.AgentId), " +
                "sum(case when result.Compliant = :compliant then 1 else 0 end) " +
                "from ConformityTemplateResultPoco result, AgentPoco agent " +
                "where agent.Id = result.AgentId and result.TemplateId in (:templates) and " +
                scope.Agent("agent") + " group by result.TemplateId";

            //Keeps each batch within 2000 query parameters and at most 500 ids.
            int maximumTemplateIdCount = System.Math.Max(1, System.Math.Min(500, 2000 - scope.AgentParameterCount - 1));
            // Removing duplicates keeps a repeated id from producing two summary rows when its
            // copies land in two batches.
            int[] distinctTemplateIds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(templateIds));
            var summaries = new List<PublicConformitySummary>();
            // The subtracted one is the :compliant parameter. With 10 agent parameters a batch
            // holds min(500, 1989) = 500 ids, so 1,200 ids run at offsets 0, 500 and 1000. With
            // 1,700 agent parameters a batch holds 299 ids. At 1,999 or more, Max clamps the size
            // to 1 so the loop still advances.
            for (int offset = 0; offset < distinctTemplateIds.Length; offset += maximumTemplateIdCount)
            {
                int[] batch = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.Skip(distinctTemplateIds, offset), maximumTemplateIdCount));
                // The same HQL is reused for each batch, bound afresh with the scope's parameters
                // and the current ids.
                IList<object[]> counts = scope.Bind(session.CreateQuery(hql))
                    .SetBoolean("compliant", true).SetParameterList("templates", batch).List<object[]>();
                // Convert.ToInt32 accepts whatever numeric type count and sum return, and throws
                // OverflowException for a value beyond the Int32 range.
                summaries.AddRange(System.Linq.Enumerable.Select(counts, row =>
                        new PublicConformitySummary
                        {
                            TemplateId = System.Convert.ToInt32(row[0]),
                            TotalCount = System.Convert.ToInt32(row[1]),
                            CompliantCount = System.Convert.ToInt32(row[2])
                        }));
            }

            return summaries;
        }

        public virtual IList<PublicConformityDevice> GetPublicDevices(
            UserPoco user, int templateId, bool compliant, int page, int pageSize)
        {
            // Pages below 1 act as page 1, and the product is computed in long. Page 3 with size
            // 50 gives offset 100. An offset above int.MaxValue returns an empty list instead of
            // wrapping.
            long offsetValue = (long)(System.Math.Max(page, 1) - 1) * pageSize;
            if (offsetValue > int.MaxValue)
            {
                return new List<PublicConformityDevice>();
            }

            using (var scope = new PublicApiQueryScope(user, session))
            {
                return GetPublicDevices(scope, templateId, compliant, pageSize, (int)offsetValue);
            }
        }

        private IList<PublicConformityDevice> GetPublicDevices(
            PublicApiQueryScope scope, int templateId, bool compliant, int pageSize, int offset)
        {
            //Absent means false.
            string compliance = compliant ? "result.Compliant = :compliant" : "(result.Compliant = :compliant or result.Compliant is null)";
            // Ordering by agent.Id keeps the paging window stable, so consecutive pages neither
            // repeat nor skip devices while the data is unchanged.
            string hql = "select agent.Id, agent.MachineName, agent.IpAddress " +
                "from ConformityTemplateResultPoco result, AgentPoco agent " +
                "where agent.Id = result.AgentId and result.TemplateId = :template and " + compliance +
                " and " + scope.Agent("agent") + " order by agent.Id";
            IList<object[]> rows = scope.Bind(session.CreateQuery(hql))
                .SetInt32("template", templateId)
                .SetBoolean("compliant", compliant)
                .SetFirstResult(offset)
                .SetMaxResults(pageSize).List<object[]>();
            // Columns map by position in the select list.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(rows, row =>
                    new PublicConformityDevice { Id = (int)row[0], Hostname = (string)row[1], Ip = (string)row[2] }));
        }

        public virtual IList<PublicConformityDevice> GetPublicDevicePage(
            UserPoco user, int templateId, bool compliant, int page, int pageSize,
            out PublicConformitySummary summary)
        {
            using (var scope = new PublicApiQueryScope(user, session))
            {
                // The grouped query returns nothing for a template without rows in scope, so a
                // zero-count summary carrying only TemplateId fills in. The summary is set even
                // when the page is out of range.
                summary = System.Linq.Enumerable.FirstOrDefault(
                    GetPublicSummaries(scope, new[] { templateId })) ?? new PublicConformitySummary
                { TemplateId = templateId };
                long offsetValue = (long)(System.Math.Max(page, 1) - 1) * pageSize;
                return offsetValue <= int.MaxValue
                    ? GetPublicDevices(scope, templateId, compliant, pageSize, (int)offsetValue)
                    : new List<PublicConformityDevice>();
            }
        }

        /// <summary>
        /// Recupero i risultati per un certo template e un certo agente
        /// </summary>
        /// <param name="templateId">Id del template</param>
        /// <param name="agentId">Id dell'agente</param>
        /// <returns>Gli ultimi risultati</returns>
        public ConformityTemplateResultPoco Get(int templateId, int agentId)
        {
            ConformityTemplateResultPoco result =null;
            // UniqueResult gives null when nothing matches and throws if the pair has more than
            // one row.
            return QueryUtils.CreateCriteria(session, () => result)
                .Add(Restrictions.Eq(
                    Projections.Property(() => result.TemplateId), templateId))
                .Add(Restrictions.Eq(
                    Projections.Property(() => result.AgentId), agentId)).UniqueResult<ConformityTemplateResultPoco>();
        }

        /// <summary>
        /// Recupera tutti i risultati per i template e gli agenti indicati
        /// </summary>
        /// <param name="agentsIds">Id degli agenti</param>
        /// <param name="templateIds">Id dei template</param>
        /// <returns>risultati</returns>
        public IList<ConformityTemplateResultPoco> GetAll(IList<int> agentsIds, IList<int> templateIds)
        {
            ConformityTemplateResultPoco result = null;
            // A null list throws from ToArray; a row must match one of the templates and one of
            // the agents.
            return QueryUtils.CreateCriteria(session, () => result)
                .Add(QueryUtils.In(() => result.TemplateId, System.Linq.Enumerable.ToArray(templateIds)))
                .Add(QueryUtils.In(() => result.AgentId, System.Linq.Enumerable.ToArray(agentsIds)))
            .List<ConformityTemplateResultPoco>();
        }

        /// <summary>
        /// Recupera tutti i risultati per il template indicato
        /// </summary>
        /// <param name="templateId">Id del template</param>
        /// <returns></returns>
        public IList<ConformityTemplateResultPoco> GetAll(int templateId)
        {
            ConformityTemplateResultPoco result = null;
            return QueryUtils.CreateCriteria(session, () => result)
                .Add(Restrictions.Eq(
                    Projections.Property(() => result.TemplateId), templateId))
            .List<ConformityTemplateResultPoco>();
        }

        public IList<ConformityTemplateResultPoco> GetAll(int[] templateIds)
        {
            ConformityTemplateResultPoco result = null;
            // The array goes straight to QueryUtils.In with a property projection, unlike the
            // IList overload.
            return QueryUtils.CreateCriteria(session, () => result)
               .Add(QueryUtils.In(Projections.Property(() => result.TemplateId), templateIds))
               .List<ConformityTemplateResultPoco>();
        }
    }
}
