/*
 * Turns grid-style JSON filter, sort and paging requests into NHibernate QueryOver criteria, and
 * renders a criteria's SQL text. QueryFromRequest turns each rule into a LINQ expression through
 * GetBoolExp, GetExpression and GetConstantExpression, joining the rule's dotted path first
 * through JoinAlias and AddJoinAlias, then folds the rules into one Where lambda. OrderBy and
 * ThenBy resolve a dotted property to an expression and join its path in the same way.
 * FinalizeQuery runs the steps in order: filter, count, page, then sort. Join aliases already
 * added are kept per query in a table shared by all threads under a lock, so a path repeated by
 * several rules or orders is joined once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.Persister.Entity;
using NHibernate.Loader.Criteria;
using NHibernate.Engine;
using NHibernate.Loader;
using NHibernate.Criterion.Lambda;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using Miletia.Manager.Common.Utils;
using System.Reflection;
using Miletia.Dao.Repository;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Utils
{
    public static partial class QueryUtils
    {
        /// <summary>
        /// Builds the SQL that NHibernate would run for the criteria, without executing it. Any
        /// step that does not fit yields an empty string: a root that is not a CriteriaImpl, a
        /// session that is not a SessionImpl, a factory that is not a SessionFactoryImpl, or an
        /// entity with no implementors.
        /// </summary>
        public static string ToSql(this ICriteria criteria)
        {
            string sql = string.Empty;

            // A subcriteria cannot be loaded on its own, so the walk climbs to the root criteria
            // that owns the whole query.
            while (criteria is CriteriaImpl.Subcriteria)
            {
                criteria = ((CriteriaImpl.Subcriteria)criteria).Parent;
            }

            if (criteria is CriteriaImpl)
            {
                CriteriaImpl internalCriteria = (CriteriaImpl)criteria;
                SessionImpl session = internalCriteria.Session as SessionImpl;

                if (session != null)
                {
                    SessionFactoryImpl factory = session.SessionFactory as SessionFactoryImpl;

                    if (factory != null)
                    {
                        // For a polymorphic entity several implementors can exist; only the first
                        // one is used to build the loader.
                        String[] implementors = factory.GetImplementors(internalCriteria.EntityOrClassName);

                        if (implementors.Length >= 1)
                        {
                            // The loader is built only to produce SQL, and it receives the
                            // session's enabled filters so that the text matches what a real load
                            // would send.
                            CriteriaLoader loader = new CriteriaLoader(factory.GetEntityPersister(implementors[0]) as IOuterJoinLoadable, factory,
                                internalCriteria, implementors[0], session.EnabledFilters);

                            if (loader.SqlString != null)
                            {
                                sql = loader.SqlString.ToString();
                            }
                        }
                    }
                }
            }

            return sql;
        }

        /// <summary>
        /// Adds an ascending order on the property after the orders already set.
        /// </summary>
        public static IQueryOver<T, V> ThenBy<T, V>(this IQueryOver<T, V> query, string property)
        {
            // Same as OrderBy(property, asc: true) with its defaults: the path is joined and no
            // Min projection is used.
            return query.OrderBy(property, true);
        }

        /// <summary>
        /// Adds one order on a dotted property. "[type]" orders on the entity's runtime class. Any
        /// other path has its associations joined (unless needJoin is false) and is resolved to an
        /// expression through GetOrderByExp. If the path cannot be resolved, that method logs the
        /// error and returns null, and Expression.Convert then throws ArgumentNullException.
        /// </summary>
        public static IQueryOver<T, V> OrderBy<T, V>(this IQueryOver<T, V> query, string property, bool asc, bool useMinFunction = false, bool needJoin = true)
        {
            IQueryOver<T, V> result;
            IQueryOverOrderBuilder<T, V> o;

            if (property == "[type]")
            {
                // Builds q => q.GetType() on the query's result type V, so that QueryOver orders
                // by the class rather than by a mapped column.
                ParameterExpression q = Expression.Parameter(typeof(V), "q");
                o = query.OrderBy(Expression.Lambda<Func<V, object>>(
                    Expression.Call(q,
                    typeof(System.Object).GetMethod("GetType")), q));
            }
            else
            {
                // FinalizeQuery passes true here. False suits callers that have already joined the
                // path's associations.
                if (needJoin)
                {
                    query.JoinAlias(property);
                }
                Expression<Func<object>> exp = Expression.Lambda<Func<object>>(Expression.Convert(GetOrderByExp<T>(property), typeof(object)));

                // Orders by MIN(property) instead of the plain column, for example to give one
                // sort key to each row of a grouped result.
                if (useMinFunction)
                {
                    o = query.OrderBy(Projections.Min(exp));
                }
                else
                {
                    o = query.OrderBy(exp);
                }
            }

            if (asc)
            {
                result = o.Asc;
            }
            else
            {
                result = o.Desc;
            }

            return result;
        }

        /// <summary>
        /// Like OrderBy, but it always joins the path and adds the order through QueryOver's
        /// ThenBy. Called after a first order has been set, as the dictionary overload does.
        /// </summary>
        public static IQueryOver<T, V> ThenBy<T, V>(this IQueryOver<T, V> query, string property, bool asc, bool useMinFunction = false)
        {
            IQueryOver<T, V> result;
            IQueryOverOrderBuilder<T, V> o;

            if (property == "[type]")
            {
                ParameterExpression q = Expression.Parameter(typeof(V), "q");
                o = query.OrderBy(Expression.Lambda<Func<V, object>>(
                    Expression.Call(q,
                    typeof(System.Object).GetMethod("GetType")), q));
            }
            else
            {
                query.JoinAlias(property);
                Expression<Func<object>> exp = Expression.Lambda<Func<object>>(Expression.Convert(GetOrderByExp<T>(property), typeof(object)));

                if (useMinFunction)
                {
                    o = query.ThenBy(Projections.Min(exp));
                }
                else
                {
                    o = query.ThenBy(exp);
                }
            }

            if (asc)
            {
                result = o.Asc;
            }
            else
            {
                result = o.Desc;
            }

            return result;
        }

        /// <summary>
        /// Applies several orders in the dictionary's enumeration order, each value being true for
        /// ascending. Example: {"Name": true, "Date": false} gives Name ascending, then Date
        /// descending. With alreadyOrder true, every entry goes through ThenBy.
        /// </summary>
        public static IQueryOver<T, V> OrderBy<T, V>(this IQueryOver<T, V> query, Dictionary<string, bool> properties, bool alreadyOrder = false, bool useMinFunction = false)
        {
            var e = properties.GetEnumerator();
            IQueryOver<T, V> result = query;

            while (e.MoveNext())
            {
                var kvp = (KeyValuePair<string, bool>)e.Current;

                // alreadyOrder is reused as a flag, so only the first entry takes the OrderBy
                // path.
                if (!alreadyOrder)
                {
                    result = result.OrderBy(kvp.Key, kvp.Value, useMinFunction);
                    alreadyOrder = true;
                }
                else
                {
                    result.ThenBy(kvp.Key, kvp.Value, useMinFunction);
                }

            }

            return result;
        }

        /// <summary>
        /// Adds one Where condition built from a filter group. Only the root group and its first
        /// nested group are read; groups must not be null. The rules of both groups go into shared
        /// lists by their group's groupOp, so the operator of the nested group only chooses the
        /// list. Example: a root with groupOp "AND" and rules a, b, and a nested group with groupOp
        /// "OR" and rules c, d, gives (c || d) &amp;&amp; a &amp;&amp; b. Throws ArgumentException
        /// when a rule value cannot be converted.
        /// </summary>
        public static IQueryOver<T, V> QueryFromRequest<T, V>(this IQueryOver<T, V> query, JsonFilter filterGroup)
        {
            IList<Expression> orExp = new List<Expression>();
            IList<Expression> andExp = new List<Expression>();
            Expression or = null, and = null;

            List<JsonFilter> filterslist = new List<JsonFilter>();
            
            // Negates the whole OR part when set; nothing in this method sets it to true.
            bool not = false;

            if (filterGroup != null)
            {
                filterslist.Add(filterGroup);
                if (filterGroup.groups.Count > 0)
                {
                    filterslist.Add(filterGroup.groups[0]);
                }

                foreach (var filters in filterslist)
                {
                    foreach (JsonFilter.JsonValueFilter rule in filters.rules)
                    {
                        // "nc" rules are built below as a Contains condition that is negated on
                        // its own, so the other rules of the group keep their meaning.
                        bool notRule = false;
                        if (rule.op == "nc")
                        {
                            notRule = true;
                        }

                        // "[type]" compares the entity's runtime class with the type named in
                        // data; a leading "!" turns the check into "is not".
                        if (rule.field == "[type]")
                        {
                            string typeValue = rule.data;
                            bool typeEquals = true;
                            if (typeValue.StartsWith("!"))
                            {
                                typeValue = typeValue.Substring(1);
                                typeEquals = false;
                            }
                            
                            // Any earlier registration is removed first, so the handler is
                            // attached to the application domain only once.
                            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= ResolveAssemblyReflectionOnly;
                            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += ResolveAssemblyReflectionOnly;

                            MethodCallExpression mc1 = Expression.Call(Expression.Parameter(typeof(V), "o"), "GetType", null, null);
                            // ReflectionOnlyGetType(name, false, false) looks the type up by its
                            // full name, with no exception when it is not found and with
                            // case-sensitive matching, and loads its assembly only for inspection.
                            MethodInfo mi1 = typeof(System.Type).GetMethod("ReflectionOnlyGetType", BindingFlags.Static | BindingFlags.Public);
                            MethodCallExpression mc2 = Expression.Call(null, mi1, Expression.Constant(typeValue), Expression.Constant(false), Expression.Constant(false));
                            
                            BinaryExpression typeComparison = typeEquals ? Expression.Equal(mc1, mc2) : Expression.NotEqual(mc1, mc2);

                            // Any groupOp other than exactly "AND" puts the rule in the OR list,
                            // including null and lower-case "and".
                            if (filters.groupOp == "AND")
                            {
                                andExp.Add(typeComparison);
                                
                            }
                            else
                            {
                                orExp.Add(typeComparison);
                            }
                        }
                        else
                        {
                            // Joins every association on the rule's path before the condition
                            // refers to it. Example: "Client.Address.City" joins Client and
                            // Client.Address.
                            query.JoinAlias(rule.field);
                            ExpressionCondition condition = ExpressionCondition.Equal;

                            object property = null;
                            // The out value is an Expression for the path, or something else on
                            // failure. In that case exp is null, and GetBoolExp then returns null
                            // for the rule.
                            ManagerCommon.TryGetExpression(typeof(T), rule.field, out property);

                            Expression exp = property as Expression;

                            IList<string> errors = new List<string>();

                            // An empty value with no operator matters means "no value": the rule
                            // matches a null column or an empty string.
                            if (string.IsNullOrEmpty(rule.data) && !rule.isGroupFilter)
                            {
                                Expression exp1DataNull = GetBoolExp<T>(exp, condition, null, ref errors);
                                Expression exp2DataNull = GetBoolExp<T>(exp, condition, string.Empty, ref errors);

                                if (filters.groupOp == "AND")
                                {
                                    andExp.Add(GetOr(exp1DataNull, exp2DataNull));
                                }
                                else
                                {
                                    orExp.Add(GetOr(exp1DataNull, exp2DataNull));
                                }
                            }
                            else
                            {

                                if (!string.IsNullOrEmpty(rule.data))
                                {
                                    // Wildcards switch the default Equal to Like. An explicit ge,
                                    // le, ne, cn or bw operator below still overrides it. Example:
                                    // "Ab*" with op "eq" becomes LIKE 'Ab%'.
                                    if (rule.data.Contains("*") || rule.data.Contains("?"))
                                    {
                                        condition = ExpressionCondition.Like;
                                    }
                                }

                                // Operators not listed here, for example "eq" or "gt", keep Equal
                                // or Like.
                                if (rule.op == "ge")
                                {
                                    condition = ExpressionCondition.GreaterThanOrEqual;
                                }
                                else if (rule.op == "le")
                                {
                                    condition = ExpressionCondition.LessThanOrEqual;
                                }
                                else if (rule.op == "neq" || rule.op == "ne" || rule.op == "not equal")
                                {
                                    condition = ExpressionCondition.NotEqual;
                                }
                                else if (rule.op == "cn" || rule.op == "nc")
                                {
                                    condition = ExpressionCondition.Contains;
                                }
                                else if (rule.op == "bw")
                                {
                                    condition = ExpressionCondition.BeginWith;
                                }

                                Expression ruleExp = GetBoolExp<T>(exp, condition, rule.data, ref errors);
                                // A value that cannot be converted to the field's type refuses the
                                // query instead of dropping the rule.
                                if (errors.Count > 0)
                                {
                                    throw new ArgumentException(string.Join("; ", errors));
                                }
                                if (notRule && ruleExp != null)
                                {
                                    ruleExp = Expression.Not(ruleExp);
                                }

                                if (filters.groupOp == "AND")
                                {
                                    andExp.Add(ruleExp);

                                }
                                else
                                {
                                    orExp.Add(ruleExp);
                                }
                            }
                        }
                    }
                }

                // The OR rules fold left into ((r0 || r1) || r2) ...; a single rule is used as it
                // is.
                if (orExp.Count > 0)
                {
                    or = orExp[0];

                    if (orExp.Count > 1)
                    {

                        for (int i = 1; i < orExp.Count; i++)
                        {
                            or = GetOr(or, orExp[i]);
                        }
                    }
                }

                // The AND rules fold the same way with AndAlso.
                if (andExp.Count > 0)
                {
                    and = andExp[0];

                    if (andExp.Count > 1)
                    {

                        for (int i = 1; i < andExp.Count; i++)
                        {
                            and = GetAnd(and, andExp[i]);
                        }
                    }
                }

                // master is null only when neither list has a rule, and then no Where is added.
                Expression master = null;

                if (or != null)
                {
                    if (and != null)
                    {
                        if (not)
                        {
                            master = GetAnd(Expression.Not(or), and);
                        }
                        else
                        {
                            master = GetAnd(or, and);
                        }
                    }
                    else
                    {
                        if (not)
                        {
                            master = Expression.Not(or);
                        }
                        else
                        {
                            master = or;
                        }
                    }
                }
                else
                {
                    if (not)
                    {
                        master = Expression.Not(and);
                    }
                    else
                    {
                        master = and;
                    }
                }

                if (master != null)
                {
                    // A parameterless lambda: the rule expressions point at joined aliases, not at
                    // a lambda parameter, and QueryOver reads them that way.
                    query.Where(Expression.Lambda<Func<bool>>(master));
                }
            }

            return query;
        }

        /// <summary>
        /// Resolves an assembly for the reflection-only context by scanning the *.dll files of the
        /// current working directory for one whose full name equals the requested name. It then
        /// loads that assembly by name. Returns null when none matches, which leaves the resolve
        /// failed. Throws when sender or args is null.
        /// </summary>
        private static Assembly ResolveAssemblyReflectionOnly(object sender, ResolveEventArgs args)
        {
            if (sender == null)
            {
                throw new ArgumentNullException("sender");
            }
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            Assembly assembly = null;

            // The process working directory is searched, not the application base directory, so
            // results depend on where the process was started.
            DirectoryInfo directory = new DirectoryInfo(System.IO.Directory.GetCurrentDirectory());

            FileInfo[] files = directory.GetFiles("*.dll");

            foreach (var file in files)
            {
                if (AssemblyName.GetAssemblyName(file.FullName).FullName == args.Name)
                {
                    assembly = Assembly.ReflectionOnlyLoad(args.Name);
                    break;
                }
            }

            return assembly;
        }

        /// <summary>
        ///     Add Criteria 'join alias' support for the 'query by example' API
        /// </summary>
        /// <typeparam name="T">The type of the object</typeparam>
        /// <typeparam name="V">The type of the object</typeparam>
        /// <param name="query">This object</param>
        /// <param name="property">The 'dotted' property path (e.g. Daddy.Name)</param>
        /// <returns>This object (for fluent support)</returns>
        public static IQueryOver<T, V> JoinAlias<T, V>(this IQueryOver<T, V> query, string property)
        {
            // The last segment is the property itself and is never joined. Example:
            // "Daddy.Address.City" adds "Daddy" and "Daddy.Address"; "Name" adds nothing.
            var directProperties = property.Split('.');

            var propertyPath = directProperties[0];

            if (directProperties.Length > 1)
                AddJoinAlias(query, propertyPath);
            for (int i = 1; i < directProperties.Length - 1; i++)
            {
                propertyPath += "." + directProperties[i];

                AddJoinAlias(query, propertyPath);
            }

            return query;
        }

        /// <summary>
        /// Adds a left outer join for one association path, at most once per query. The list of
        /// paths already handled is looked up per query instance in the shared aliases table, while
        /// holding lockAliases.
        /// </summary>
        private static void AddJoinAlias<T, V>(IQueryOver<T, V> query, string property)
        {
            lock (lockAliases)
            {
                if (aliases == null)
                    aliases = new System.Runtime.CompilerServices.ConditionalWeakTable<IQueryOver, IList<string>>();

                // The table holds its queries weakly, so an entry goes with its query once that
                // is no longer used.
                IList<string> queryAliases = aliases.GetValue(query, q => new List<string>());

                // The path is recorded before the join is attempted, so a later call for the same
                // path does nothing even if this one throws.
                if (!queryAliases.Contains(property))
                {
                    queryAliases.Add(property);

                    Expression<Func<object>> path = GetPath<T>(property);
                    var aliasExp = GetAlias<T>(property);
                    // The alias is the last segment of the path. Example: "Daddy.Address" gives
                    // "Address".
                    var alias = property.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Last();
                    var ca1 = query.UnderlyingCriteria.GetCriteriaByAlias(alias);
                    var ca2 = query.RootCriteria.GetCriteriaByAlias(alias);
                    bool needJoin = false;

                    // An alias already present on the underlying or the root criteria counts as
                    // joined. The lookup is retried with the first letter's case flipped, so an
                    // alias "address" set elsewhere also stops a second join of "Address".
                    if (ca1 == null && ca2 == null)
                    {
                        // A first character that has no case, such as a digit, passes this test
                        // and is looked up unchanged.
                        if (alias[0] == char.ToLowerInvariant(alias[0]))
                        {
                            alias = char.ToUpperInvariant(alias[0]).ToString() + alias.Substring(1);
                            ca1 = query.UnderlyingCriteria.GetCriteriaByAlias(alias);
                            ca2 = query.RootCriteria.GetCriteriaByAlias(alias);
                        }
                        else if (alias[0] == char.ToUpperInvariant(alias[0]))
                        {
                            alias = char.ToLowerInvariant(alias[0]).ToString() + alias.Substring(1);
                            ca1 = query.UnderlyingCriteria.GetCriteriaByAlias(alias);
                            ca2 = query.RootCriteria.GetCriteriaByAlias(alias);
                        }

                        needJoin = ca1 == null && ca2 == null;
                    }

                    if (needJoin)
                    {
                        // NHibernate 5 keys a join by the alias its path starts from and walks a
                        // deeper association from its parent's alias: "A.B.C" is joined as "B.C".
                        var segments = property.Split('.');
                        if (segments.Length > 2)
                            query.UnderlyingCriteria.CreateAlias(segments[segments.Length - 2] + "." + segments[segments.Length - 1], segments[segments.Length - 1], NHibernate.SqlCommand.JoinType.LeftOuterJoin);
                        else
                            query.Left.JoinAlias(path, aliasExp);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the condition for one property, or returns null when the property could not be
        /// resolved. Conversion problems are added to errors, and an expression may still come back
        /// as null.
        /// </summary>
        public static Expression GetBoolExp<T>(Expression property, ExpressionCondition condition, object value, ref IList<string> errors)
        {
            Expression exp = null;
            if (property != null)
            {
                exp = GetExpression(property, condition, value, ref errors);
            }
            return exp;
        }
        #region GetOrderByExp

        /// <summary>
        /// Resolves a dotted property on T to an expression. A resolution failure comes back
        /// through the out value as an Exception; it is logged and null is returned, so callers
        /// must cope with a null expression.
        /// </summary>
        private static Expression GetOrderByExp<T>(string property)
        {
            object expressionOrError = null;

            ManagerCommon.TryGetExpression(typeof(T), property, out expressionOrError);
            if (expressionOrError is Exception)
            {
                Miletia.Common.Logging.Logger.GetLogger().Error(expressionOrError as Exception);
            }

            return expressionOrError as Expression;
        }

        #endregion

        #region GetAnd and GetOr

        /// <summary>
        /// AndAlso and OrElse need two boolean operands; QueryOver translates them into SQL AND and
        /// OR.
        /// </summary>
        private static BinaryExpression GetAnd(Expression exp1, Expression exp2)
        {
            return Expression.AndAlso(exp1, exp2);
        }

        private static BinaryExpression GetOr(Expression exp1, Expression exp2)
        {
            return Expression.OrElse(exp1, exp2);
        }

        #endregion

        /// <summary>
        /// Builds the alias expression for a path: each segment is read from a fresh parameter
        /// named after the previous segment, so "Daddy.Address" becomes () =&gt; Daddy.Address.
        /// QueryOver takes the last member as the alias name.
        /// </summary>
        public static Expression<Func<object>> GetAlias<T>(string property)
        {
            Expression<Func<object>> exp = null;
            Expression body = null;
            Type entityType = typeof(T);
            string parameterName = "o";

            foreach (var item in property.Split('.'))
            {
                if (body == null)
                {
                    entityType = typeof(T);
                }
                else
                {
                    entityType = body.Type;
                }

                body = Expression.Property(Expression.Parameter(entityType, parameterName), item);

                // A collection segment is replaced by ((Element)((IList)x)[0]), so the next
                // segment resolves on the element type. Example: "Orders.Customer" on an
                // IList<Order> reads Customer on Order.
                if (ManagerCommon.IsEnumerable(body.Type))
                {
                    Type entityListType = body.Type.GetGenericArguments()[0];
                    Type listType = typeof(System.Collections.IList);
                    body = Expression.Convert(Expression.Call(Expression.Convert(body, listType), listType.GetMethod("get_Item"), Expression.Constant(0)), entityListType);
                }

                parameterName = item;
            }

            if (body != null)
            {
                exp = Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object)));
            }

            return exp;
        }

        /// <summary>
        /// Builds the association path as one member chain from a parameter "o" of type T. Example:
        /// "Orders.Customer" gives o.Orders[0].Customer, with the same collection handling as
        /// GetAlias.
        /// </summary>
        public static Expression<Func<object>> GetPath<T>(string property)
        {
            Expression<Func<object>> exp = null;
            Expression body = null;
            Type entityType = typeof(T);
            string parameterName = "o";

            foreach (var item in property.Split('.'))
            {
                if (body == null)
                {
                    body = Expression.Property(Expression.Parameter(entityType, parameterName), item);
                }
                else
                {
                    body = Expression.Property(body, item);
                }

                if (ManagerCommon.IsEnumerable(body.Type))
                {
                    Type entityListType = body.Type.GetGenericArguments()[0];
                    Type listType = typeof(System.Collections.IList);
                    body = Expression.Convert(Expression.Call(Expression.Convert(body, listType), listType.GetMethod("get_Item"), Expression.Constant(0)), entityListType);
                }

                parameterName = item;
            }

            if (body != null)
            {
                exp = Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object)));
            }

            return exp;
        }

        /// <summary>
        /// Converts the value to the property's type and builds the comparison for the condition.
        /// Returns null when the conversion fails, after adding the reason to errors.
        /// </summary>
        private static Expression GetExpression(Expression exp, ExpressionCondition condition, object value, ref IList<string> errors)
        {
            Expression result = null;

            if (condition == ExpressionCondition.Like && value is string)
            {
                // User wildcards are mapped to SQL LIKE wildcards. Literal underscores are escaped
                // with '#' first, so the "_" made from "?" stays a wildcard. Example: "a_b*?"
                // gives "a#_b%_".
                value = (value as string).Replace("_", "#_").Replace("?", "_").Replace("*", "%");
            }

            Expression constExp = GetConstantExpression(exp.Type, value, ref errors);

            if (constExp != null)
            {
                switch (condition)
                {
                    case ExpressionCondition.Equal:
                        result = Expression.Equal(exp, constExp);
                        break;

                    case ExpressionCondition.Like:
                        Type extensionsType = typeof(RestrictionExtensions);
                        BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

                        // The overload that takes an escape character is chosen so the '#' escapes
                        // above apply. MatchMode.Exact keeps the pattern exactly as built.
                        Type[] parameterTypes = { typeof(string), typeof(string), typeof(MatchMode), typeof(char?) };
                        MethodInfo MethodLike = extensionsType.GetMethod("IsLike", flags, null, parameterTypes, null);
                        // IsLike is called statically on a null instance; QueryOver recognises
                        // this call in the tree and emits a LIKE restriction.
                        result = Expression.Call(null, MethodLike, exp, constExp, Expression.Constant(MatchMode.Exact), Expression.Constant('#', typeof(char?)));
                        break;

                    case ExpressionCondition.LessThan:
                        result = Expression.LessThan(exp, constExp);
                        break;

                    case ExpressionCondition.GreaterThan:
                        result = Expression.GreaterThan(exp, constExp);
                        break;

                    case ExpressionCondition.GreaterThanOrEqual:
                        result = Expression.GreaterThanOrEqual(exp, constExp);
                        break;

                    case ExpressionCondition.LessThanOrEqual:
                        result = Expression.LessThanOrEqual(exp, constExp);
                        break;

                    case ExpressionCondition.NotEqual:
                        // The IS NULL branch is built only when the property type can hold null:
                        // reference types and Nullable<T>.
                        Expression nullNotEqualExpression = exp.Type.IsValueType && Nullable.GetUnderlyingType(exp.Type) == null ? null : Expression.Equal(exp, Expression.Constant(null));
                        // A plain SQL "<>" drops rows whose column is NULL, so NULL is added as a
                        // match to keep those rows for "not equal". Example: filtering Name != "x"
                        // still returns rows with no Name. A non-nullable value type cannot be
                        // NULL, so only "<>" is used for it.
                        result = nullNotEqualExpression == null ? Expression.NotEqual(exp, constExp) : Expression.OrElse(Expression.NotEqual(exp, constExp), nullNotEqualExpression);
                        break;

                    case ExpressionCondition.Contains:
                        Type extensionsType2 = typeof(RestrictionExtensions);
                        BindingFlags flags2 = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

                        Type[] parameterTypes2 = { typeof(string), typeof(string), typeof(MatchMode) };
                        MethodInfo MethodLike2 = extensionsType2.GetMethod("IsLike", flags2, null, parameterTypes2, null);
                        // MatchMode.Anywhere wraps the value as %value%. With op "nc",
                        // QueryFromRequest negates the whole call.
                        result = Expression.Call(null, MethodLike2, exp, constExp, Expression.Constant(MatchMode.Anywhere));
                        break;

                    case ExpressionCondition.BeginWith:
                        Type extensionsType3 = typeof(RestrictionExtensions);
                        BindingFlags flags3 = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

                        Type[] parameterTypes3 = { typeof(string), typeof(string), typeof(MatchMode) };
                        MethodInfo MethodLike3 = extensionsType3.GetMethod("IsLike", flags3, null, parameterTypes3, null);
                        // MatchMode.Start matches values that begin with the text: value%.
                        result = Expression.Call(null, MethodLike3, exp, constExp, Expression.Constant(MatchMode.Start));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Converts value to propertyType through TryCast and wraps the result in a typed constant.
        /// On failure TryCast's out value may hold the exception. Its message and every inner
        /// exception message are added to errors, except those of TargetInvocationException
        /// wrappers, which add only reflection noise. The method then returns null.
        /// </summary>
        public static Expression GetConstantExpression(Type propertyType, object value, ref IList<string> errors)
        {
            ConstantExpression constantExpression = null;
            object constantValue = null;

            if (ManagerCommon.TryCast(propertyType, value, out constantValue, null))
            {
                constantExpression = Expression.Constant(constantValue, propertyType);
            }
            else if (constantValue is Exception)
            {
                Exception e = constantValue as Exception;
                do
                {
                    if (e.GetType() != typeof(TargetInvocationException))
                    {
                        errors.Add(string.Format("GetConstantException({0}, {1}) : {2}", propertyType.Name, value, e.Message));
                    }

                    e = e.InnerException;

                } while (e != null);
            }

            return constantExpression;
        }

        #region FinalizeQuery

        /// <summary>
        /// Applies the filter, counts the matching entities, then adds paging and sorting to the
        /// same query and returns it. count is the number of distinct Ids that pass the filter,
        /// before paging. When it is zero, no paging or order is added.
        /// </summary>
        public static IQueryOver<T, V> FinalizeQuery<T, V>(this IQueryOver<T, V> query, RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filter = null)
            where T : Entity
        {
            count = 0;

            if (query != null)
            {
                if (filter != null)
                {
                    query.QueryFromRequest(filter);
                }

                // The count runs on a clone, so the original query gets no projection. Because
                // sorting is added afterwards, the count query carries no ORDER BY.
                count = query.Clone().Select(Projections.CountDistinct<T>(t => t.Id)).SingleOrDefault<int>();

                if (count > 0)
                {
                    if (limit != null)
                    {
                        // Values at or below MinimumValue mean "not set". Example: StartResult 20
                        // and NumberResults 10 return the 21st to 30th rows.
                        if (limit.StartResult > RequestLimit.MinimumValue)
                            query.Skip(limit.StartResult);

                        if (limit.NumberResults > RequestLimit.MinimumValue)
                            query.Take(limit.NumberResults);
                    }

                    if (!string.IsNullOrEmpty(sidx))
                    {                        
                        // Only "asc" in lower case sorts ascending; any other sord, including
                        // null, sorts descending. The path is joined before ordering.
                        query.OrderBy(sidx, sord == "asc", false, true);
                    }

                }

            }

            return query;
        }

        #endregion
    }

}
