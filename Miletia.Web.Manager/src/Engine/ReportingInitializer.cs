using System.Collections.Generic;
using System.Linq;
using Miletia.Dao;
using Miletia.Dao.Dialect;
using Miletia.Dao.Repository.WebService;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using Miletia.ReportingEngine.Templates;

namespace Miletia.Web.Manager.Engine
{
    /// <summary>
    /// Stores the reports every manager ships with, locked so that users cannot change them: for
    /// each device-list template of the reporting engine, a layout (its visible columns that the
    /// old engine can select) and a
    /// filter (its conditions, when they are plain property values). A stored name is kept as is.
    /// </summary>
    internal static class ReportingInitializer
    {
        private const string ENTITY = "Agent";
        // The stored requests run on the old reporting engine, whose "Agent" entity is the agent
        // pulse (EntityUtils): a device property stands under its Agent property.
        private const string PREFIX = "Agent.";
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
            // The SQL functions (Agent.IsInIncident, ...) are stored after the layouts at start.
            var functions = DialectExtensions.CreateFunctions().Select(x => x.FunctionName).ToList();
            foreach (var template in Templates().Where(x => daoRequest.Get(x.QueryIdentifier) == null))
            {
                daoRequest.SaveOrUpdateRequest(new RequestPoco
                {
                    Name = template.QueryIdentifier,
                    Entity = ENTITY,
                    Locked = true,
                    Viewable = true,
                    Projections = template.Properties.Where(x => !x.Hidden)
                        .Select(x => daoRequest.EvaluateProjectionPoco(new ProjectionPoco { Field = PREFIX + x.Property }))
                        .Where(x => functions.Contains(x.Field) || IsMapped(x)).ToList()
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
        /// Whether the old engine can select the column: a path of mapped properties from its
        /// entity (the templates' computed columns, made by the reporting engine's query builders,
        /// are left out).
        /// </summary>
        private static bool IsMapped(ProjectionPoco projection)
        {
            var type = EntityUtils.GetType(RequestEntity.Agent);
            foreach (var name in projection.Field.Split('.'))
            {
                var metadata = DaoHelper.CurrentHelper.SessionFactory.GetClassMetadata(type);
                if (metadata == null || !metadata.PropertyNames.Contains(name))
                {
                    return false;
                }
                type = metadata.GetPropertyType(name).ReturnedClass;
            }
            return true;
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
                return new CriterionPoco { Field = PREFIX + value.Property, Value = string.Format("{0}", value.Value), Operator = (int)QueryUtils.ExpressionCondition.Equal, Inverse = value.Inverse };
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
