using System.Collections.Generic;
using System.Linq;
using Miletia.Dao.Repository.WebService;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using Miletia.ReportingEngine.Templates;

namespace Miletia.Web.Manager.Engine
{
    /// <summary>
    /// Stores the reports every manager ships with, locked so that users cannot change them: for
    /// each device-list template of the reporting engine, a layout (its visible columns) and a
    /// filter (its conditions, when they are plain property values). A stored name is kept as is.
    /// </summary>
    internal static class ReportingInitializer
    {
        private const string ENTITY = "Agent";
        private const string FILTER_SUFFIX = "_Filter";

        private static IEnumerable<ReportingQuery> Templates()
        {
            return new ReportingQuery[]
            {
                new DevicesListQuery(), new DevicesListHardwareInfoQuery(), new DevicesListSoftwareInfoQuery(),
                new DevicesListCheckInInfoQuery(), new DevicesListTaskStatusInfoQuery(), new DevicesListPatchManagementQuery()
            };
        }

        public static void InitLockedLayouts(DaoRequest daoRequest)
        {
            foreach (var template in Templates().Where(x => daoRequest.Get(x.QueryIdentifier) == null))
            {
                daoRequest.SaveOrUpdateRequest(new RequestPoco
                {
                    Name = template.QueryIdentifier,
                    Entity = ENTITY,
                    Locked = true,
                    Viewable = true,
                    Projections = template.Properties.Where(x => !x.Hidden)
                        .Select(x => daoRequest.EvaluateProjectionPoco(new ProjectionPoco { Field = x.Property })).ToList()
                }, true);
            }
        }

        public static void InitLockedFilters(DaoRequest daoRequest)
        {
            foreach (var template in Templates().Where(x => daoRequest.Get(x.QueryIdentifier + FILTER_SUFFIX) == null))
            {
                var criteria = ToCriteria(template.Filter);
                if (criteria != null)
                {
                    daoRequest.SaveOrUpdateRequest(new RequestPoco
                    {
                        Name = template.QueryIdentifier + FILTER_SUFFIX,
                        Entity = ENTITY,
                        Locked = true,
                        Viewable = true,
                        Criteria = criteria
                    }, true);
                }
            }
        }

        /// <summary>
        /// And/Or trees of "property = value" conditions; null for any other condition (time spans,
        /// intervals), which a stored filter cannot hold.
        /// </summary>
        private static AbstractCriteriaPoco ToCriteria(IQueryFilter filter)
        {
            var value = filter as QueryValueFilter;
            if (value != null)
            {
                return new CriterionPoco { Field = value.Property, Value = string.Format("{0}", value.Value), Operator = (int)QueryUtils.ExpressionCondition.Equal, Inverse = value.Inverse };
            }

            var node = filter as QueryFilterNode;
            var left = node != null ? ToCriteria(node.Left) : null;
            var right = node != null ? ToCriteria(node.Right) : null;
            if (left == null || right == null)
            {
                return null;
            }

            return new CriteriaPoco
            {
                Left = left,
                Right = right,
                LogicalOperator = (int)(node is QueryFilterOr ? CriteriaOperator.Or : CriteriaOperator.And),
                Inverse = node.Inverse
            };
        }
    }
}
