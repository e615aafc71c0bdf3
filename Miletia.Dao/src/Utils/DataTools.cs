/*
 * Extension methods that fill a RequestPoco query request from client input. Filter rules, a sort
 * column, a group's ancestor chain and group property values each become criteria or orders. Every
 * criterion goes through AddCriterion, which And-joins it onto the criteria already present, so
 * these calls combine and can run in any order. SimplifyObject separately turns result values
 * (arrays, dates and time spans) into display text.
 */
using Miletia.Manager.Common.Models.WebService;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Structure to contain values of group properties as JSON
    /// </summary>
    public class JsonGroupValue
    {
        /// <summary>
        /// Marker text a client sends as a property value to mean null; SetPropertiesCriteria turns
        /// it into a null criterion value.
        /// </summary>
        public const string VALUE_NULL = "Null value";

        public int group { get; set; }

        public string value { get; set; }

        public string name { get; set; }
    }

    public static class RequestUtils
    {
        /// <summary>
        /// Converts values for display. Arrays are converted element by element in place, so the
        /// caller's own array is changed. A DateTime becomes current-culture text unless
        /// toDateFormat is true. A TimeSpan becomes a fixed text form. Any other value, including
        /// null, comes back unchanged.
        /// </summary>
        public static object SimplifyObject(object o, bool toDateFormat)
        {
            if (o is object[])
            {
                for (var i = 0; i < ((object[])o).Length; i++){
                    ((object[])o)[i] = SimplifyObject(((object[])o)[i], toDateFormat);
                }
            }
            else if (o is DateTime && !toDateFormat)
            {
                o = ((DateTime) o).ToString(CultureInfo.CurrentCulture);
            }
            else if (o is TimeSpan)
            {
                var timeSpan = (TimeSpan) o;
                // Days are not padded, but hours, minutes and seconds are padded to two digits: 1
                // day 2 h 5 min 30 s gives "1d 02h05mn30s".
                o = timeSpan.Days.ToString() + "d ";
                o += ((timeSpan.Hours < 10) ? "0" : "") + timeSpan.Hours.ToString() + "h";
                o += ((timeSpan.Minutes < 10) ? "0" : "") + timeSpan.Minutes.ToString() + "mn";
                o += ((timeSpan.Seconds < 10) ? "0" : "") + timeSpan.Seconds.ToString() + "s";
            }
            return o;
        }

        /// <summary>
        /// Each new projection goes to the front of the list, so later additions come first. If a
        /// projection with the same Field is already present, the request is returned unchanged.
        /// </summary>
        public static RequestPoco AddProjection(this RequestPoco request, ProjectionPoco projection)
        {
            if (request.Projections == null)
            {
                request.Projections = new List<ProjectionPoco>();
            }

            if( request.Projections.Count( x => x.Field == projection.Field ) == 0 )
                request.Projections.Insert( 0, projection );
            return request;
        }

        /// <summary>
        /// The first criterion becomes the whole Criteria. Each later one wraps the existing tree
        /// as Left of a new And node, with the new criterion as Right. Adding A, B and C therefore
        /// gives ((A And B) And C).
        /// </summary>
        public static RequestPoco AddCriterion(this RequestPoco request, CriterionPoco criterion)
        {
            if (request.Criteria == null)
            {
                request.Criteria = criterion;
            }
            else
            {
                request.Criteria = new CriteriaPoco { Left = request.Criteria, LogicalOperator = (int)CriteriaOperator.And, Right = criterion };
            }
            return request;
        }

        /// <summary>
        /// Only eq, lt, gt and ne map to their own operator; any other op code falls back to Like.
        /// A null filter set leaves the request unchanged.
        /// </summary>
        public static RequestPoco InsertFilters(this RequestPoco request, JsonFilter filters)
        {
            if (filters != null)
            {
                foreach (JsonFilter.JsonValueFilter filter in filters.rules)
                {
                    int intOp;
                    switch (filter.op)
                    {
                        case "eq":
                            intOp = (int)QueryUtils.ExpressionCondition.Equal; break;
                        case "lt":
                            intOp = (int)QueryUtils.ExpressionCondition.LessThan; break;
                        case "gt":
                            intOp = (int)QueryUtils.ExpressionCondition.GreaterThan; break;
                        case "ne":
                            intOp = (int)QueryUtils.ExpressionCondition.NotEqual; break;
                        default:
                            intOp = (int)QueryUtils.ExpressionCondition.Like; break;
                    }

                    var criterionPoco = new CriterionPoco { Field = filter.field, Operator = intOp, Value = filter.data };

                    request.AddCriterion(criterionPoco);
                }
            }
            return request;
        }

        /// <summary>
        /// Replaces any existing orders with a single order on sidx, and an empty sidx leaves
        /// Orders untouched. The direction is 0 only for exactly "asc" (case-sensitive) and 1 for
        /// anything else. FunctionAlias is set when the SQL function DAO finds a function under the
        /// sidx name.
        /// </summary>
        public static RequestPoco InsertOrders(this RequestPoco request, DaoFactory daoFactory, DaoTransaction daoTransaction, string sidx, string sord)
        {
            if (sidx != string.Empty)
            {
                var daoSqlFunction = daoFactory.CreateDaoSqlFunction(daoTransaction);

                request.Orders = new List<OrderByPoco>();
                var isFunction = (daoSqlFunction.Get(sidx) != null);

                var orderdir = sord.Equals("asc") ? 0 : 1;
                var orderBy = new OrderByPoco { Field = sidx, OrderDirection = orderdir, FunctionAlias = isFunction };
                request.Orders.Add(orderBy);
            }

            return request;
        }

        /// <summary>
        /// Adds an equality criterion on the hierarchy level at position current, with levels
        /// numbered from one: groups[0] filters Agent.GroupLevel1.Id and groups[2] filters
        /// GroupLevel3.Id. If the list has no entry at current, nothing is added.
        /// </summary>
        public static RequestPoco AddCriterion( this RequestPoco request, IList<GroupManual> groups, int current )
        {
          if( groups.Count > current )
          {
            var criterion = new CriterionPoco
            {
              Field = string.Format( "Agent.GroupLevel{0}.Id", current + 1 ),
              Operator = (int)QueryUtils.ExpressionCondition.Equal,
              Value = string.Format( "{0}", groups[current].Id )
            };
            request.AddCriterion( criterion );
          }
          return request;
        }

        /// <summary>
        /// A given group restricts by its whole ancestor chain. With no group, a groupId of 0 adds
        /// the empty Agent.Group criterion, and any other groupId adds nothing.
        /// </summary>
        public static RequestPoco SetGroupsCriteria(this RequestPoco request, Group group, int groupId)
        {
            if (group != null)
            {
                IList<GroupManual> hierarchy = new List<GroupManual>();
                // Walks up the Parent links, inserting each node at the front, so the list runs
                // from the top ancestor down to the group itself. A group that is not a
                // GroupManual leaves the list empty.
                for (var node = group as GroupManual; node != null; node = node.Parent)
                    hierarchy.Insert( 0, node );
                // Levels 1 to 7 are tried: a chain of three groups adds three criteria, and
                // entries past the seventh are ignored.
                for( int i = 0; i < 7; i++ )
                    request.AddCriterion( hierarchy, i );
            }
            else if (groupId == 0)
            {
                // If there isn't any group selected we need a criterion to avoid
                // a useless agent table join
                var criterion = new CriterionPoco
                {
                    Field = "Agent.Group",
                    Operator = (int)QueryUtils.ExpressionCondition.Equal,
                    Value = ""
                };
                request.AddCriterion(criterion);
            }
            return request;
        }

        public static RequestPoco SetPropertiesCriteria(this RequestPoco request, List<JsonGroupValue> groupValues)
        {
            // Add property of group in Criteria
            if (groupValues != null)
            {
                foreach (JsonGroupValue item in groupValues)
                {
                    // Each property becomes an equality criterion on its name, And-joined with the
                    // rest. The VALUE_NULL marker is sent as a null value instead of its text.
                    var criterion = new CriterionPoco
                        {
                            Field = item.name,
                            Operator = (int)QueryUtils.ExpressionCondition.Equal,
                            Value = item.value == JsonGroupValue.VALUE_NULL
                                ? null
                                : item.value
                        };

                    request.AddCriterion(criterion);
                }
            }
            return request;
        }
    }
}
