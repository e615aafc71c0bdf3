/*
 * Turns request query-string parameters into a RequestPoco. GetQuery copies the named URL
 * parameters into a dictionary and hands it to ExtractQuery. ExtractQuery takes out the reserved
 * keys projections, orders and groups, removing each once handled, so that ExtractCriteria reads
 * every key still left as a filter field and chains them with AND. Unknown operator or direction
 * names are logged and appended to the shared errors list instead of stopping the parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.ServiceModel.Web;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;

namespace Miletia.ReportingEngine
{
    public static class QueryUtils
    {
        public static RequestPoco GetQuery(DaoFactory daoFactory, DaoTransaction daoTransaction, WebOperationContext context, ref IList<string> errors)
        {
	        IDictionary<string, string> query = new Dictionary<string, string>();
            if (context != null)
            {
                NameValueCollection urlParameters = context.IncomingRequest.UriTemplateMatch.QueryParameters;
                foreach (string key in urlParameters.AllKeys)
                {
                    // Keys may be null in a NameValueCollection, and a Dictionary cannot hold a
                    // null key, so such entries are dropped.
                    if (key != null)
                    {
                        // A name repeated in the URL is a single key here, and Get returns its
                        // values joined by commas, so Add does not meet a duplicate.
                        query.Add(key, urlParameters.Get(key));
                    }
                }
            }
            return ExtractQuery(daoFactory, daoTransaction, query, ref errors);
        }

	    public static RequestPoco ExtractQuery(DaoFactory daoFactory, DaoTransaction daoTransaction, IDictionary<string, string> query, ref IList<string> errors)
	    {
			// Initializers run in the written order, so the three Extract calls remove their keys
			// before ExtractCriteria walks the dictionary; moving Criteria earlier would turn
			// projections, orders and groups into filters.
			RequestPoco requestPoco = new RequestPoco
			{
				Projections = ExtractProjections(daoFactory, daoTransaction, query, ref errors),
				Orders = ExtractOrders(daoFactory, daoTransaction, query, ref errors),
				Groups = ExtractGroups(daoFactory, daoTransaction, query, ref errors),
				Criteria = ExtractCriteria(query, ref errors)
			};
			return requestPoco;
	    }

        public static IList<ProjectionPoco> ExtractProjections(DaoFactory daoFactory, DaoTransaction daoTransaction, IDictionary<string, string> query, ref IList<string> errors)
        {
            // Null, not an empty list, when no projections key is present.
            IList<ProjectionPoco> projectionsPoco = null;
            if (query.ContainsKey("projections"))
            {
				Dao.Repository.WebService.DaoRequest daoRequest =  daoFactory.CreateDaoRequest(daoTransaction);

                projectionsPoco = new List<ProjectionPoco>();
                // Unlike orders and groups, spaces are not stripped here, so each comma-separated
                // piece goes to EvaluateProjectionPoco exactly as written.
                foreach (string projection in query["projections"].Split(','))
                {
                    projectionsPoco.Add(daoRequest.EvaluateProjectionPoco(new ProjectionPoco { Field = projection }));
                }
                query.Remove("projections");
            }
            return projectionsPoco;
        }

        public static IList<OrderByPoco> ExtractOrders(DaoFactory daoFactory, DaoTransaction daoTransaction, IDictionary<string, string> query, ref IList<string> errors)
        {
            IList<OrderByPoco> orderBys = null;
            if (query.ContainsKey("orders"))
            {
                orderBys = new List<OrderByPoco>();
                // Example: desc(name), age becomes desc(name),age once spaces are removed. The
                // first piece parses its prefix desc case-insensitively as an Order name and keeps
                // name as the field; the second keeps direction 0 and field age.
                foreach (string order in query["orders"].Replace(" ", "").Split(','))
                {
                    int orderDirection = 0;
                    string field = order;
                    if (order.Contains("(") && order.Contains(")"))
                    {
                        // On an unknown direction name the message is logged and recorded, the
                        // direction stays 0, and the order is still added with its field.
                        try
                        {
                            orderDirection = (int) Enum.Parse(typeof (Order), order.Split('(')[0], true);
                        }
                        catch (Exception exception)
                        {
                            Logger.GetLogger(null).Error(exception);
                            errors.Add(exception.Message);
                        }
                        field = order.Substring(order.IndexOf('(') + 1).Replace(")", "");
                    }

                    // FunctionAlias is true only when the SQL function lookup recognises the
                    // field.
                    SqlFunctionPoco function = daoFactory.CreateDaoSqlFunction(daoTransaction).Get(field);
                    orderBys.Add(new OrderByPoco { Field = field, OrderDirection = orderDirection, FunctionAlias = function != null });
                }
                query.Remove("orders");
            }
            return orderBys;
        }

        public static IList<GroupByPoco> ExtractGroups(DaoFactory daoFactory, DaoTransaction daoTransaction, IDictionary<string, string> query, ref IList<string> errors)
        {
            IList<GroupByPoco> groupBys = null;
            if (query.ContainsKey("groups"))
            {
                groupBys = new List<GroupByPoco>();
                Dao.Repository.WebService.DaoSqlFunction daoSqlFunction = daoFactory.CreateDaoSqlFunction(daoTransaction);
                foreach (string group in query["groups"].Replace(" ", "").Split(','))
                {
                    SqlFunctionPoco function = daoSqlFunction.Get(group);
                    groupBys.Add(new GroupByPoco { Field = group, FunctionAlias = function != null});
                }
                query.Remove("groups");
            }
            return groupBys;
        }

        /// <summary>
        /// Folds the remaining entries into a left-deep AND chain in the dictionary's enumeration
        /// order: a=1&amp;b=2&amp;c=3 gives ((a AND b) AND c). An empty dictionary gives null, and
        /// a single entry gives its bare criterion.
        /// </summary>
        public static AbstractCriteriaPoco ExtractCriteria(IDictionary<string, string> query, ref IList<string> errors)
        {
            AbstractCriteriaPoco abstractCriteriaPoco = null;
            foreach (KeyValuePair<string, string> criterion in query)
            {
                if (abstractCriteriaPoco == null)
                {
                    abstractCriteriaPoco = CreateCriterion(criterion, ref errors);
                }
                else
                {
                    abstractCriteriaPoco = new CriteriaPoco { Left = abstractCriteriaPoco, LogicalOperator = (int)CriteriaOperator.And, Right = CreateCriterion(criterion, ref errors) };
                }
            }
            return abstractCriteriaPoco;
        }

        public static CriterionPoco CreateCriterion(KeyValuePair<string, string> criterion, ref IList<string> errors)
        {
            CriterionPoco criterionPoco = new CriterionPoco
            {
                Field = criterion.Key
            };
            // A value shaped like name(argument) selects an operator by name, case-insensitively;
            // any other value is taken literally or as a wildcard pattern.
            if (criterion.Value.Contains("(") && criterion.Value.Contains(")"))
            {
                try
                {
                    criterionPoco.Operator = (int) Enum.Parse(typeof (CriterionOperator), criterion.Value.Split('(')[0], true);
                }
                catch (Exception)
                {
                    // An unknown name, e.g. xyz(5), logs and records Requested function -xyz- was
                    // not found and leaves Operator at its default, while the value 5 is still
                    // extracted below.
                    string errorMessage = string.Format("Requested function -{0}- was not found", criterion.Value.Split('(')[0]);
                    Logger.GetLogger(null).Error(errorMessage);
                    errors.Add(errorMessage);
                }
                // Strips the name with its opening parenthesis and every closing parenthesis, so
                // op(5) gives 5.
                criterionPoco.Value = criterion.Value.Replace(criterion.Value.Split('(')[0] + "(", "").Replace(")", "");

                // The In form wraps another value: its argument is parsed again as a criterion on
                // the same field and the result is flagged Inverse. For example, in(a*) yields a
                // Like criterion on a% with Inverse set.
                if (criterionPoco.Operator == (int) CriterionOperator.In)
                {
                    criterionPoco = CreateCriterion(new KeyValuePair<string, string>(criterionPoco.Field, criterionPoco.Value), ref errors);
                    criterionPoco.Inverse = true;
                }

            }
            else
            {
                criterionPoco.Value = criterion.Value;
                // Underscores are escaped first so literal ones stay literal, then ? becomes the
                // single-character _ and * becomes %. For example, a_b?c* becomes a\_b_c% with
                // Like. A value with none of the three keeps the default operator.
                if (criterionPoco.Value.Contains("_") || criterionPoco.Value.Contains("?") || criterionPoco.Value.Contains("*"))
                {
                    criterionPoco.Value = criterion.Value.Replace("_", "\\_").Replace("?", "_").Replace("*", "%");
                    criterionPoco.Operator = (int)CriterionOperator.Like;
                }
            }
            return criterionPoco;
        }
    }
}
