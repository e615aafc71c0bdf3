/*
 * Turns a stored request definition into an NHibernate QueryOver query, runs it, and also saves,
 * loads and deletes those definitions. QueryFromRequest reads the entity named before the first
 * '/' and builds a root query for it, or hands the whole request to a plugin's IPluginDao.
 * ExecuteQuery then applies projections and groups, the criteria tree, orders and paging in that
 * order, lists the rows and simplifies each one. Failures are mostly not thrown; they are logged
 * and appended to the errors list that every step shares by ref. SQL functions stored through
 * DaoSqlFunction, or written inline as "name(args)", can appear in projections, groups, orders and
 * criteria.
 */
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Utils;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Utils;
using FluentNHibernate.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Linq;
using NHibernate.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Linq;
using System.Reflection;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.PluginsEngine;
using FluentNHibernate;

namespace Miletia.Dao.Repository.WebService
{
    /// <summary>
    /// Repository for RequestPoco keyed by int; session and transaction come from DaoBase and are
    /// shared with the DAOs created here through DaoFactory.
    /// </summary>
    public class DaoRequest : DaoBase<RequestPoco, int>
    {
        public DaoRequest(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Logs the full exception, then returns prefix plus message only, so each error path logs
        /// once and still gives the caller a short text.
        /// </summary>
        private string GetMessage(Exception exception, string prefix = "")
        {
            Logger.GetLogger(this).Error(exception);
            return string.Format("{0}{1}", prefix, exception.Message);
        }

        /// <summary>
        /// SingleOrDefault yields null when no request has this name and throws if more than one
        /// row matches.
        /// </summary>
        public RequestPoco Get(string name)
        {
            var ret = session
                .QueryOver<RequestPoco>()
                .Where(a => a.Name == name)
                .SingleOrDefault();
            Logger.GetLogger(this).Debug("Gets Request from Name (" + name + ")");

            return ret;
        }

        /// <summary>
        /// Writes only when forceUpdate is true and the request is non-null; with the default
        /// forceUpdate of false the call does nothing.
        /// </summary>
        public void SaveOrUpdateRequest(RequestPoco requestPoco, bool forceUpdate = false)
        {
            if (requestPoco != null && forceUpdate)
            {
                transaction.Begin(false);
                SaveOrUpdate(requestPoco);
                transaction.Commit();
            }
        }

        /// <summary>
        /// No null check here: the request is passed straight to Delete inside its own begin/commit
        /// pair.
        /// </summary>
        public void DeleteRequest(RequestPoco requestPoco)
        {
            transaction.Begin(false);
            Delete(requestPoco);
            transaction.Commit();
        }

        /// <summary>
        /// Returns null when request is null, when the entity falls to the default case, or when a
        /// plugin entity lacks exactly one plugin name. Errors from query building and execution go
        /// into errors. When requestLimit is given, its CountRows is set from a separate count
        /// query.
        /// </summary>
        public IList<object> QueryFromRequest(RequestPoco request, ref IList<string> errors, RequestLimit requestLimit = null)
        {
            IList<object> objectResult = null;

            // Only the Plugin case uses this factory.
            var daoFactory = new DaoFactory();

            if (request != null)
            {
                // Segments are trimmed, so "Plugin / MyPlugin" gives ["Plugin", "MyPlugin"] and
                // "Agent" gives ["Agent"].
                var splitEntity = request.Entity.Split('/')
                .Select(x => x.Trim())
                .ToArray();


                // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not
                // a RequestEntity member; that exception is not caught here and leaves the method.
                RequestEntity requestEntityEnum = (RequestEntity)Enum.Parse(typeof(RequestEntity), splitEntity.Length > 0 ? splitEntity[0] : string.Empty);


                switch (requestEntityEnum)
                {
                    case RequestEntity.Agent:
                        AgentPulsePoco agentPoco = null;
                        // The null alias variable only supplies the alias name through the lambda;
                        // its value is never read.
                        var agentPulseRequest = session.QueryOver(() => agentPoco);
                        objectResult = ExecuteQuery(agentPulseRequest, request, ref errors, requestLimit);
                        if (requestLimit != null)
                            requestLimit.CountRows = agentPulseRequest.RowCount();
                        break;

                    case RequestEntity.Request:
                        RequestPoco requestPoco = null;
                        var requestRequest = session.QueryOver(() => requestPoco);
                        objectResult = ExecuteQuery(requestRequest, request, ref errors, requestLimit);
                        if (requestLimit != null)
                            requestLimit.CountRows = requestRequest.RowCount();
                        break;

                    case RequestEntity.Incident:
                        IncidentManagementPoco incidentManagementPoco = null;
                        var incidentManagementRequest = session.QueryOver(() => incidentManagementPoco);
                        objectResult = ExecuteQuery(incidentManagementRequest, request, ref errors, requestLimit);
                        if (requestLimit != null)
                            requestLimit.CountRows = incidentManagementRequest.RowCount();
                        break;

                    case RequestEntity.Plugin:
                        var daoPlugin = daoFactory.CreateDaoPlugin(transaction);
                        // With "Plugin" alone or "Plugin/a/b" nothing runs and null is returned
                        // without an error.
                        if (splitEntity.Length == 2) // There is a plugin that is defined.
                        {
                            // The second segment is looked up as the plugin's name in the
                            // database.
                            var plugin = daoPlugin.Get(splitEntity[1]);
                            // An unknown plugin name is reported as an error.
                            if (plugin == null)
                            {
                                var notFoundMessage = string.Format("The plugin {0} was not found in the database !", splitEntity[1]);
                                Logger.GetLogger(this).Error(notFoundMessage);
                                errors.Add("ExecuteQuery : " + notFoundMessage);
                                // Leaves the switch, so objectResult stays null and only the error
                                // is reported.
                                break;
                            }
                            // The plugin must be both stored in the database and loaded in
                            // PluginsManager. When both hold, the plugin DAO answers the whole
                            // request, including filling errors and requestLimit.
                            var pluginExtension = PluginsManager.Instance.GetPluginExtension<IPluginDao>(plugin.PluginIdentifier);
                            if (pluginExtension != null)
                                objectResult = pluginExtension.QueryFromRequest(request, ref errors, requestLimit);
                            else
                            {
                                var message = string.Format("The plugin {0} was not found in the manager !", plugin.PluginName);
                                Logger.GetLogger(this).Error(message);
                                errors.Add("ExecuteQuery : " + message);
                            }
                        }
                        break;

                    default:
                        break;

                }
            }

            return objectResult;
        }

        /// <summary>
        /// Projections and groups come first so the select list exists before criteria add joins
        /// and filters. Paging comes last, just before listing. Setup errors are collected and the
        /// query still runs. If listing throws, the error is recorded and an empty list is
        /// returned, not null.
        /// </summary>
        public IList<object> ExecuteQuery<T, V>(IQueryOver<T, V> query, RequestPoco request, ref IList<string> errors, RequestLimit requestLimit = null)
        {
            var limitPresent = requestLimit != null;
            IList<object> ilistObject = new List<object>();

            // We Inspect the request to add options
            if ((request.Projections != null && request.Projections.Count > 0) ||
                (request.Groups != null && request.Groups.Count > 0))
                AddProjectionsAndGroups(query, request.Projections, request.Groups, ref errors);
            // Criteria is a single tree root, so only null is checked, with no count test.
            if (request.Criteria != null)
                AddCriteria(query, request.Criteria, ref errors);
            if (request.Orders != null && request.Orders.Count > 0)
                AddOrders(query, request.Orders, ref errors);
            if (requestLimit != null)
                SetLimit(query, requestLimit);

            try
            {
                // Rows are entities when no select list was set, and projected values otherwise.
                ilistObject = query.List<object>();

                // Each row is replaced in place; limitPresent tells SimplifyObject whether the
                // call was paged.
                for (int i = 0; i < ilistObject.Count; i++)
                {
                    ilistObject[i] = RequestUtils.SimplifyObject(ilistObject[i], limitPresent);
                }

            }
            catch (Exception exception)
            {
                errors.Add(GetMessage(exception, "ExecuteQuery : "));
            }

            return ilistObject;
        }


        /// <summary>
        /// Walks a dotted field path through property types. When a step's type implements
        /// IList&lt;&gt;, the walk moves to the element type. If the last segment is a list
        /// property and the projection is not a SQL function, it expands to one projection per
        /// element property except "Id". For example, "Tags" as IList&lt;TagPoco&gt; with Id, Name
        /// and Value gives "Tags.Name" and "Tags.Value". The result is either that
        /// List&lt;ProjectionPoco&gt; or the original projection, hence the object return type.
        /// </summary>
        public object GetFinalProjections(Type entity, ProjectionPoco projection, ref IList<string> errors)
        {
            List<ProjectionPoco> projections = new List<ProjectionPoco>();
            var childs = projection.Field.Split('.'); // We check if a parameter is a subproperties

            for (var i = 0; i < childs.Length; i++)
            {
                // Lets a path go through a collection, so the next segment is looked up on the
                // element type.
                if (entity.Implements(typeof(IList<>)))
                    entity = entity.GetGenericArguments()[0];

                // A missing segment leaves entity unchanged, so any later segments are still
                // looked up on the last resolved type, and each one adds its own error.
                var prop = entity.GetProperty(childs[i]);

                if (prop != null)
                {
                    if (i == childs.Length - 1 && prop.PropertyType.Implements(typeof(IList<>)) && !(projection is SqlFunctionPoco)) // All properties inside the list if it's the last property
                    {
                        entity = prop.PropertyType.GetGenericArguments()[0];
                        var properties = entity.GetProperties();
                        foreach (var elementProperty in properties)
                        {
                            if (elementProperty.Name != "Id")
                                projections.Add(new ProjectionPoco { Field = projection.Field + "." + elementProperty.Name });
                        }
                    }
                    // After a list expansion this sets entity to the list type itself, which
                    // matters only because the loop ends here.
                    entity = prop.PropertyType;
                }
                else if (i == 0)
                {
                    errors.Add(string.Format(
                        "GetFinalProjections : Property '{0}' don't exists in Entity '{1}'",
                        childs[0],
                        EntityUtils.GetEntity(entity)
                     ));
                }
                else
                {
                    // Rebuilds the resolved prefix for the message; for "A.B.C" with C missing, i
                    // is 2 and propName is "A.B".
                    var propName = childs[0];
                    for (var j = 1; j < i; j++)
                    {
                        propName += "." + childs[j];
                    }
                    errors.Add(string.Format(
                       "GetFinalProjections : Property '{0}' don't exists in property '{1}'",
                       childs[i],
                       propName));
                }
            }
            // An empty expansion list, for example a list element with only Id, falls back to the
            // original projection.
            return projections.Count > 0 ? projections : (object)projection;
        }

        /// <summary>
        /// Works in three passes. First, each requested projection is resolved to a SQL function or
        /// expanded into concrete property paths. Second, each result is added to the builder,
        /// trying a custom projection, then a SQL function, then a property expression. Third,
        /// groups are added the same way. The select list replaces the query's default only if at
        /// least one projection or group was counted.
        /// </summary>
        private void AddProjectionsAndGroups<T, V>(IQueryOver<T, V> query, IList<ProjectionPoco> projections, IList<GroupByPoco> groups, ref IList<string> errors)
        {
            var projectionBuilder = new QueryOverProjectionBuilder<T>();
            var nbProjection = 0;
            var daoFactory = new DaoFactory();
            // One DaoSqlFunction on the shared transaction serves both the projection and the
            // group passes.
            var daoSqlFunction = daoFactory.CreateDaoSqlFunction(this.transaction);

            var finalProjections = new List<ProjectionPoco>();

            if (projections != null && projections.Count > 0)
            {
                foreach (var projection in projections)
                {
                    // We convert projection into a sql function projection that are into our database ( if there is a sql functions not into our database,
                    // it will be keeped as a constant projection).
                    // But if the sql function is valid, all parameter that has been send to the function will be put into projections list.
                    // So the projections list will be all the variables that we need for our query.
                    // (Example : The function label are going to be put into the list).

                    var p = EvaluateProjectionPoco(projection);
                    // SQL functions skip GetFinalProjections so a function over a list property is
                    // not expanded into element fields.
                    if (p is SqlFunctionPoco)
                        finalProjections.Add(p);
                    else
                    {
                        var finalProjectionsObject = GetFinalProjections(typeof(T), p, ref errors);
                        if (finalProjectionsObject is ProjectionPoco)
                            finalProjections.Add(finalProjectionsObject as ProjectionPoco);
                        else if (finalProjectionsObject is List<ProjectionPoco>)
                            finalProjections.AddRange(finalProjectionsObject as List<ProjectionPoco>);
                    }
                }
            }

            foreach (var projection in finalProjections)
            {
                // Blank fields are skipped without an error.
                if (projection.Field != string.Empty)
                {
                    try
                    {
                        var customProjection = CustomProjections.Get<T>(projection.Field);
                        if (customProjection != null)
                            projectionBuilder.Select(customProjection);
                        else if (projection is SqlFunctionPoco)
                        {
                            var sqlFunction = projection as SqlFunctionPoco;
                            CustomSqlFunction(query, daoSqlFunction, projectionBuilder, sqlFunction, ref errors);
                        }
                        else
                        {
                            // Removes spaces so "Agent . Name" becomes "Agent.Name" before the
                            // path is joined and resolved.
                            projection.Field = projection.Field.Replace(" ", "");
                            QueryUtils.JoinAlias(query, projection.Field);

                            object expressionObject = null;
                            if (ManagerCommon.TryGetExpression(typeof(T), projection.Field, out expressionObject)
                                && expressionObject is Expression)
                            {
                                // The builder's Select takes Expression<Func<object>>, so the
                                // property expression is boxed to object and wrapped in a
                                // parameterless lambda.
                                var expressionPropertyForProjection = Expression.Lambda<Func<object>>(Expression.Convert(expressionObject as Expression, typeof(object))); // Create a function for the NHibernate project builder
                                projectionBuilder.Select(expressionPropertyForProjection);
                            }
                            else if (expressionObject is Exception)
                                errors.Add(GetMessage(expressionObject as Exception, "AddProjections : "));
                        }

                        // Counted once its branch finishes without throwing, even if no expression
                        // was resolved and no exception was returned.
                        nbProjection++;
                    }
                    catch (ArgumentException)
                    {
                        // The entity name drops "Poco" for the message, so AgentPulsePoco shows as
                        // "AgentPulse".
                        var entityName = typeof(T).Name.Replace("Poco", "");
                        var message = string.Format("AddProjections : Property '{0}' is not defined in '{1}' entity",
                            projection.Field,
                            entityName);
                        Logger.GetLogger(this).Error(message);
                        errors.Add(message);
                    }
                    catch (Exception exception)
                    {
                        errors.Add(GetMessage(exception, "AddProjections : "));
                    }
                }
            }

            if (groups != null && groups.Count > 0)
            {
                foreach (var group in groups)
                {
                    if (group.Field != string.Empty)
                    {
                        try
                        {
                            // Group fields are classified the same way as projections, and the
                            // result is written back to the group as FunctionAlias, so the
                            // caller's GroupByPoco is changed.
                            var projection = EvaluateProjectionPoco(new ProjectionPoco { Field = group.Field });
                            group.FunctionAlias = projection is SqlFunctionPoco;
                            if (group.FunctionAlias)
                            {
                                // Each comma-separated argument of the stored function is joined
                                // before the function's group projection is selected.
                                var sqlFunction = daoSqlFunction.Get(group.Field);
                                foreach (var property in sqlFunction.Projections.Split(','))
                                {
                                    QueryUtils.JoinAlias(query, property);
                                }
                                projectionBuilder.Select(daoSqlFunction.GetSqlGroupFunction(sqlFunction));
                            }
                            else
                            {
                                var customProjection = CustomProjections.Get<T>(group.Field);
                                if (customProjection != null)
                                    projectionBuilder.Select(Projections.GroupProperty(customProjection));
                                else
                                {
                                    QueryUtils.JoinAlias(query, group.Field);

                                    object expressionObject = null;
                                    if (ManagerCommon.TryGetExpression(typeof(T), group.Field, out expressionObject)
                                       && expressionObject is Expression)
                                    {
                                        var expressionPropertyForProjection = Expression.Lambda<Func<object>>(Expression.Convert(expressionObject as Expression, typeof(object)));
                                        // SelectGroup both projects the property and groups by it.
                                        projectionBuilder.SelectGroup(expressionPropertyForProjection);
                                    }
                                    else if (expressionObject is Exception)
                                        errors.Add(GetMessage(expressionObject as Exception, "AddGroups : "));
                                }
                            }
                            nbProjection++;
                        }
                        catch (Exception exception)
                        {
                            errors.Add(GetMessage(exception, "AddGroups : "));
                        }
                    }
                }
            }

            if (nbProjection > 0)
            {
                // The lambda ignores its builder argument and returns the one filled above.
                query.SelectList(list => projectionBuilder);
            }
        }

        /// <summary>
        /// Joins every comma-separated argument first. "distinct" and "count" are built directly
        /// from the argument's property expression, and need exactly one argument that resolves.
        /// Any other name, compared case-sensitively so "COUNT" lands here too, goes to
        /// DaoSqlFunction.GetSqlFunction. For example, "count(Name)" becomes FunctionName "count"
        /// and Projections "Name", which gives SelectCount on Name.
        /// </summary>
        private void CustomSqlFunction<T, V>(IQueryOver<T, V> query, DaoSqlFunction daoSqlFunction, QueryOverProjectionBuilder<T> projectionBuilder, SqlFunctionPoco sqlFunction, ref IList<string> errors)
        {
            foreach (var property in sqlFunction.Projections.Split(','))
                QueryUtils.JoinAlias(query, property);

            object expressionObject = null;
            // Short-circuit: with two or more arguments TryGetExpression is not called and
            // expressionObject stays null.
            var success = sqlFunction.Projections.Split(',').Length == 1
                && ManagerCommon.TryGetExpression(typeof(T), sqlFunction.Projections, out expressionObject);

            switch (sqlFunction.FunctionName)
            {
                case "distinct":
                    if (success && expressionObject is Expression)
                    {
                        var expression = Expression.Lambda<Func<object>>(Expression.Convert(expressionObject as Expression, typeof(object)));
                        projectionBuilder.Select(Projections.Distinct(Projections.Property(expression)));
                    }
                    else if (expressionObject is Exception)
                        errors.Add(GetMessage(expressionObject as Exception, "Distinct error : "));
                    break;

                case "count":
                    if (success && expressionObject is Expression)
                    {
                        var expression = Expression.Lambda<Func<object>>(Expression.Convert(expressionObject as Expression, typeof(object)));
                        projectionBuilder.SelectCount(expression);
                    }
                    else if (expressionObject is Exception)
                        errors.Add(GetMessage(expressionObject as Exception, "Count error : "));
                    break;

                default:
                    var sqlFunctionProjection = daoSqlFunction.GetSqlFunction(sqlFunction);
                    projectionBuilder.Select(sqlFunctionProjection);
                    break;
            }
        }

        /// <summary>
        /// BuildCriterion adds restriction-type leaves straight to RootCriteria and returns only
        /// the expression-type part. That part has no parameters, so it is wrapped as
        /// Func&lt;bool&gt; for Where. If building throws, restrictions added before the failure
        /// stay on the query.
        /// </summary>
        private void AddCriteria<T, V>(IQueryOver<T, V> query, AbstractCriteriaPoco criteria, ref IList<string> errors)
        {
            try
            {
                var criteriaExpression = BuildCriterion(query, criteria, ref errors);

                if (criteriaExpression != null)
                {
                    Expression<Func<bool>> expression = Expression.Lambda<Func<bool>>(criteriaExpression);
                    query.Where(expression);
                }
            }
            catch (Exception exception)
            {
                errors.Add(GetMessage(exception, "AddCriteria : "));
            }
        }

        private void AddOrders<T, V>(IQueryOver<T, V> query, IList<OrderByPoco> orders, ref IList<string> errors)
        {
            // Maps each plain field to true for ascending, which is OrderDirection 0, and false
            // for any other value.
            var ordersDictionnary = new Dictionary<string, bool>();

            var orderByPresent = false;

            foreach (var order in orders)
            {
                // A function-alias order is applied at once, and the first one uses OrderBy while
                // later ones use ThenBy. Its field must name a stored SQL function.
                if (order.FunctionAlias)
                {
                    var daoFactory = new DaoFactory();
                    var daoSqlFunction = daoFactory.CreateDaoSqlFunction(this.transaction);
                    var sqlFunction = daoSqlFunction.Get(order.Field);
                    foreach (var property in sqlFunction.Projections.Split(','))
                        QueryUtils.JoinAlias(query, property);
                    var sqlFunctionProjection = daoSqlFunction.GetSqlFunction(sqlFunction);

                    if (!orderByPresent)
                    {
                        var orderByBuilderSql = query.OrderBy(sqlFunctionProjection);
                        // Reassigning the local parameter only changes this method's copy.
                        query = order.OrderDirection == 0 ? orderByBuilderSql.Asc : orderByBuilderSql.Desc;
                        orderByPresent = true;
                    }
                    else
                    {
                        var orderThenByBuilderSql = query.ThenBy(sqlFunctionProjection);
                        query = order.OrderDirection == 0 ? orderThenByBuilderSql.Asc : orderThenByBuilderSql.Desc;
                    }


                }
                else if (order.Field != "LastPulse" && order.Field != "IsOnline")
                    ordersDictionnary.Add(order.Field, (order.OrderDirection == 0));
            }
            try
            {
                if (ordersDictionnary.Count > 0)
                    query.OrderBy(ordersDictionnary, orderByPresent, false);
            }
            catch (Exception exception)
            {
                errors.Add(GetMessage(exception, "AddOrders : "));
            }
        }

        /// <summary>
        /// Recursive. A CriteriaPoco node combines its children: a null side is dropped,
        /// LogicalOperator 0 gives AndAlso, 1 gives OrElse, and Inverse wraps the result in Not. A
        /// CriterionPoco leaf resolves its field in order: custom projection, stored SQL function,
        /// then property expression. The first two, and Like on non-string properties, become
        /// NHibernate restrictions that are added directly to RootCriteria and return null. They
        /// are therefore ANDed with the whole query, whatever operator their parent node uses.
        /// </summary>
        private Expression BuildCriterion<T, V>(IQueryOver<T, V> query, AbstractCriteriaPoco criteriaPoco, ref IList<string> errors)
        {
            Expression criterion = null;

            if (criteriaPoco is CriteriaPoco)
            {
                var criteria = criteriaPoco as CriteriaPoco;

                var criterionLeft = BuildCriterion(query, criteria.Left, ref errors);
                var criterionRight = BuildCriterion(query, criteria.Right, ref errors);

                if (criterionLeft != null || criterionRight != null)
                {
                    if (criterionLeft == null)
                        criterion = criterionRight;
                    else if (criterionRight == null)
                        criterion = criterionLeft;
                    else
                    {
                        switch (criteria.LogicalOperator)
                        {
                            case 0:
                                criterion = Expression.AndAlso(criterionLeft, criterionRight); // AndAlso = && Operator
                                break;
                            case 1:
                                criterion = Expression.OrElse(criterionLeft, criterionRight); // OrElse = || Operator
                                break;
                            default:
                                break;
                        }
                    }

                    if (criteria.Inverse)
                        criterion = Expression.Not(criterion);
                }
            }
            else if (criteriaPoco is CriterionPoco)
            {
                var criterionFilter = criteriaPoco as CriterionPoco;

                var daoFactory = new DaoFactory();
                SimpleExpression restriction = null;

                var customProjection = CustomProjections.Get<T>(criterionFilter.Field);
                if (customProjection != null)
                    restriction = BuildRestriction(customProjection, criterionFilter.Operator, criterionFilter.Value);
                else
                {
                    var daoSqlFunction = daoFactory.CreateDaoSqlFunction(this.transaction);
                    var sqlFunction = daoSqlFunction.Get(criterionFilter.Field);

                    // The field path is joined before it is tested, including when it turns out to
                    // name a SQL function.
                    QueryUtils.JoinAlias(query, criterionFilter.Field);

                    if (sqlFunction != null)
                    {
                        // For example, ReturnType "System.Int32" and Value "5" give the int 5. A
                        // value that cannot convert throws, and AddCriteria records the error.
                        var typeToReturn = Type.GetType(sqlFunction.ReturnType) ?? typeof(string); // Convert the string type to the correct type. If type is null convert it to string.
                        var valueToCompare = Convert.ChangeType(criterionFilter.Value, typeToReturn);// Conver the value to compare with the correct type.
                        var sqlFunctionProjection = daoSqlFunction.GetSqlFunction(sqlFunction);
                        restriction = BuildRestriction(sqlFunctionProjection, criterionFilter.Operator, valueToCompare);

                    }
                    else
                    {
                        object expressionObject = null;
                        if (ManagerCommon.TryGetExpression(typeof(T), criterionFilter.Field, out expressionObject)
                        && expressionObject is Expression)
                        {
                            var expression = expressionObject as Expression;
                            if (expression.Type != typeof(string) && criterionFilter.Operator == (int)QueryUtils.ExpressionCondition.Like)
                            {
                                var property = Projections.Property(Expression.Lambda<Func<object>>(Expression.Convert(expression, typeof(object))));// Converting expression to expressionFunction
                                // To make like work with sql server the value is cast to string and matched with "Exact"; wildcards come from the value itself.
                                var valueProjection = Projections.Cast(NHibernateUtil.String, property);
                                // For example, "12*" becomes "12%" and "a_b?" becomes "a#_b_". A
                                // literal underscore is prefixed with '#' before '?' is mapped to
                                // the single-character wildcard.
                                var escapedValue = criterionFilter.Value.Replace("_", "#_").Replace("?", "_").Replace("*", "%");
                                // MatchMode.Exact keeps the pattern as given, without adding
                                // leading or trailing '%'.
                                restriction = Restrictions.Like(valueProjection, escapedValue, MatchMode.Exact);
                            }
                            else
                                criterion = BuildRestriction<T>(expression, criterionFilter.Operator, criterionFilter.Value, ref errors);
                        }
                        else if (expressionObject is Exception)
                            errors.Add(GetMessage(expressionObject as Exception, "BuildCriterion : "));
                    }

                }

                // Inverse is applied to whichever form the leaf produced: Restrictions.Not for a
                // restriction, Expression.Not for an expression.
                if (restriction != null)
                {
                    if (!criterionFilter.Inverse)
                        query.RootCriteria.Add(restriction);
                    else
                        query.RootCriteria.Add(Restrictions.Not(restriction));
                }
                else if (criterionFilter.Inverse && criterion != null)
                    criterion = Expression.Not(criterion);
            }

            return criterion;
        }

        /// <summary>
        /// Maps the operator code to Eq, Like, Lt or Gt on a projection. Any other code returns
        /// null, so the leaf adds no filter and no error.
        /// </summary>
        private SimpleExpression BuildRestriction(IProjection projection, int criterionOperator, object value)
        {
            SimpleExpression restriction = null;
            switch (criterionOperator)
            {
                case (int)QueryUtils.ExpressionCondition.Equal:
                    restriction = Restrictions.Eq(projection, value);
                    break;
                case (int)QueryUtils.ExpressionCondition.Like:
                    restriction = Restrictions.Like(projection, value);
                    break;
                case (int)QueryUtils.ExpressionCondition.LessThan:
                    restriction = Restrictions.Lt(projection, value);
                    break;
                case (int)QueryUtils.ExpressionCondition.GreaterThan:
                    restriction = Restrictions.Gt(projection, value);
                    break;
                default:
                    break;
            }
            return restriction;
        }

        /// <summary>
        /// The int code is cast to ExpressionCondition without a range check, and
        /// QueryUtils.GetBoolExp builds the comparison on the property expression.
        /// </summary>
        private Expression BuildRestriction<T>(Expression property, int criterionOperator, object value, ref IList<string> errors)
        {
            var condition = (QueryUtils.ExpressionCondition)criterionOperator;
            return QueryUtils.GetBoolExp<T>(property, condition, value, ref errors);
        }

        /// <summary>
        /// Values at or below RequestLimit.MinimumValue leave that bound unset. With StartResult 20
        /// and NumberResults 10, rows 21 to 30 are returned.
        /// </summary>
        private void SetLimit<T, V>(IQueryOver<T, V> query, RequestLimit requestLimit)
        {
            if (requestLimit.StartResult > RequestLimit.MinimumValue)
                query.Skip(requestLimit.StartResult);

            if (requestLimit.NumberResults > RequestLimit.MinimumValue)
                query.Take(requestLimit.NumberResults);
        }

        /// <summary>
        /// First looks up a stored SQL function whose name is the whole field text. Failing that,
        /// it parses an inline "name(args)". For example, "count(Name)" gives FunctionName "count",
        /// SqlCode "count(?1)", Projections "Name", Field "count_Name" and ReturnType
        /// System.Object. A field without both parentheses, such as "Agent.Name", is returned
        /// unchanged.
        /// </summary>
        public ProjectionPoco EvaluateProjectionPoco(ProjectionPoco projectionPoco)
        {
            ProjectionPoco projection = null;
            var daoFactory = new DaoFactory();
            projection = daoFactory.CreateDaoSqlFunction(this.transaction).Get(projectionPoco.Field);

            if (projection == null)
            {
                // We check if there is a sql function with parameters. If there is no function, it keeps the same projection else it's create a function.
                if (projectionPoco.Field.Contains("(") && projectionPoco.Field.Contains(")")
                    && IsFunctionName(projectionPoco.Field.Substring(0, projectionPoco.Field.IndexOf('('))))
                {
                    var functionName = projectionPoco.Field.Substring(0, projectionPoco.Field.IndexOf('('));
                    var multiFunction = new SqlFunctionPoco { FunctionName = functionName, ReturnType = typeof(object).FullName };
                    multiFunction.SqlCode = functionName + "(?1)";
                    // Removes the "name(" prefix and every ")", so "sum(a,b)" leaves "a,b" as the
                    // comma-separated arguments.
                    multiFunction.Projections = projectionPoco.Field.Replace((functionName + "("), "").Replace(")", "");
                    multiFunction.Field = functionName + "_" + multiFunction.Projections;
                    projection = multiFunction;
                }
                else
                    projection = projectionPoco;
            }

            return projection;
        }

        /// <summary>
        /// Accepts letters, digits, '_' and '.'. An empty prefix, as in "(x)", also passes, because
        /// All is true for an empty sequence.
        /// </summary>
        private static bool IsFunctionName(string name)
        {
            return name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.');
        }
    }
}
