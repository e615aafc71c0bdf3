/*
 * Turns grid filter rules into a SQL WHERE fragment plus a list of named parameters. Build walks
 * the rules in order and asks the caller's mapper delegate for each field's column text and
 * NHibernate type. It then assigns the next pN name and hands the rule to BuildWhereClause, which
 * picks one helper per operator. Every helper goes through HandleNullEmptyValue, which chooses an
 * inline NULL test, an inline empty-string test or a parameterised comparison; only the last adds
 * to the shared parameters list. Column text from the mapper goes into the SQL as given, while
 * non-empty values are carried only as parameters; the pattern and list operators rely on SQL
 * Server's + string concatenation and STRING_SPLIT.
 */
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using Miletia.Dao.Grids;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// This is based on Kendo Grids that uses terms like "Field" instead of SQL column name and "Value" rather than parameters names.
    /// </summary>
    public static class WhereClauseBuilder
    {
        /// <summary>
        /// Turns grid filter rules into a SQL condition and fills parameters with one entry per
        /// bound value. Returns an empty string when there are no rules or none produce a
        /// condition.
        /// </summary>
        public static string Build(GridFilters filters, WhereClausePropertyMapper propertyMapper, out IList<FilterParameter> parameters)
        {
            // The out list is assigned before any early return, so every caller receives an empty
            // list rather than null, even when there are no rules.
            parameters = new List<FilterParameter>();
            if (filters == null || filters.Rules == null || filters.Rules.Count == 0)
            {
                return string.Empty;
            }
            IList<string> conditions = new List<string>();
            var index = 0;
            foreach (var filter in filters.Rules)
            {
                // The mapper returns the column text and, through the out argument, the NHibernate
                // type used later to bind this rule's value.
                string column = propertyMapper(filter.Field, out IType type);
                // Fields the mapper cannot resolve are skipped and take no parameter index.
                if (string.IsNullOrEmpty(column))
                {
                    continue;
                }
                // The index advances for every mapped rule, even one that binds no parameter, so
                // names can have gaps, e.g. p0 and p2.
                string parameterName = string.Format("p{0}", index++);
                // Conditions are appended in rule order. For example, the rules Name Contains
                // "ab", Age Equal null and City Equal "x" give "name LIKE '%' + :p0 + '%'", "age
                // IS NULL" and "city = :p2", with parameters p0="ab" and p2="x" only.
                string whereClause = BuildWhereClause(filter, column, parameterName, type, parameters);
                if (!string.IsNullOrEmpty(whereClause))
                {
                    conditions.Add(whereClause);
                }
            }
            // This second empty check covers rules that were all unmapped or had unknown
            // operators, even though the rule list itself was not empty.
            if (conditions.Count == 0)
            {
                return string.Empty;
            }
            // Any GroupOperator value other than Or joins the conditions with AND.
            var isOr = filters.GroupOperator == GridFilterGroupOperator.Or;
            var groupOperator = isOr ? "OR" : "AND";
            // Conditions are joined without parentheses, e.g. "a = :p0 OR b = :p1"; a caller
            // combining this with other SQL needs to wrap it.
            return string.Join(" " + groupOperator + " ", conditions);
        }

        /// <summary>
        /// Each helper receives the mapped column, the raw string from filter.Value and the name
        /// already reserved for this rule, and appends at most one parameter.
        /// </summary>
        private static string BuildWhereClause(GridFilterRule filter, string sqlColumn, string parameterName, IType parameterType, IList<FilterParameter> parameters)
        {
            switch (filter.Operator)
            {
                case GridFilterRuleOperator.Equal:
                    return BuildEqualFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.NotEqual:
                    return BuildNotEqualFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.Less:
                    return BuildLessFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.LessOrEqual:
                    return BuildLessOrEqualFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.Greater:
                    return BuildGreaterFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.GreaterOrEqual:
                    return BuildGreaterOrEqualFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.BeginsWith:
                    return BuildBeginsWithFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.DoesNotBeginWith:
                    return BuildDoesNotBeginWithFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.IsIn:
                    return BuildIsInFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.IsNotIn:
                    return BuildIsNotInFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.EndsWith:
                    return BuildEndsWithFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.DoesNotEndWith:
                    return BuildDoesNotEndWithFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.Contains:
                    return BuildContainsFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                case GridFilterRuleOperator.DoesNotContain:
                    return BuildNotContainsFilter(sqlColumn, filter.Value, parameters, parameterName, parameterType);

                // Unknown operators yield null, which Build drops.
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null value compares the column with NULL and an empty value with '' directly; only a
        /// non-empty value is added as a parameter, so parameters can hold fewer entries than there
        /// are conditions.
        /// </summary>
        private static string HandleNullEmptyValue(string value, string nullCondition, string emptyCondition, string parameterCondition, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            if (value == null)
            {
                return nullCondition;
            }
            else if (value == string.Empty)
            {
                return emptyCondition;
            }
            else
            {
                // The value is stored as the raw string from the rule, paired with the name
                // embedded in the returned condition and the type chosen by the caller.
                parameters.Add(new FilterParameter(parameterName, value, parameterType));
                return parameterCondition;
            }
        }

        private static string BuildEqualFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // With the value "5" and the name p1, this returns "col = :p1" and adds p1; with null
            // it returns "col IS NULL" and adds nothing.
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " = :" + parameterName, parameters, parameterName, parameterType);
        }

        private static string BuildNotEqualFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // The negated operators mirror their positive forms: null gives IS NOT NULL and empty
            // gives <> '', so a blank value matches rows that have any non-empty content.
            return HandleNullEmptyValue(value,
                column + " IS NOT NULL",
                column + " <> ''",
                column + " <> :" + parameterName, parameters, parameterName, parameterType);
        }

        /// <summary>
        /// For ordering operators, null and empty values fall back to the same equality tests as
        /// Equal.
        /// </summary>
        private static string BuildLessFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " < :" + parameterName, parameters, parameterName, parameterType);
        }

        private static string BuildLessOrEqualFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " <= :" + parameterName, parameters, parameterName, parameterType);
        }

        private static string BuildGreaterFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " > :" + parameterName, parameters, parameterName, parameterType);
        }

        private static string BuildGreaterOrEqualFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " >= :" + parameterName, parameters, parameterName, parameterType);
        }

        private static string BuildBeginsWithFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // The trailing wildcard is concatenated in SQL, so the bound value stays exactly as
            // entered; for "ab" the condition reads "col LIKE :p3 + '%'".
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " LIKE :" + parameterName + " + '%'", parameters, parameterName, parameterType);
        }

        private static string BuildDoesNotBeginWithFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // A null value gives IS NOT NULL here instead of a pattern test, following the same
            // mirroring as NotEqual.
            return HandleNullEmptyValue(value,
                column + " IS NOT NULL",
                column + " <> ''",
                column + " NOT LIKE :" + parameterName + " + '%'", parameters, parameterName, parameterType);
        }

        private static string BuildIsInFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // The whole comma-separated list, such as "1,2,3", is bound as a single string
            // parameter and split by STRING_SPLIT into rows of its value column. That is why
            // NHibernateUtil.String is passed in place of parameterType.
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " IN (SELECT value FROM STRING_SPLIT(:" + parameterName + ", ','))", parameters, parameterName, NHibernateUtil.String);
        }

        private static string BuildIsNotInFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // Like IsIn, this binds the list as one string, so the mapped type of the column plays
            // no part in binding the parameter.
            return HandleNullEmptyValue(value,
                column + " IS NOT NULL",
                column + " <> ''",
                column + " NOT IN (SELECT value FROM STRING_SPLIT(:" + parameterName + ", ','))", parameters, parameterName, NHibernateUtil.String);
        }

        private static string BuildEndsWithFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // The wildcard is placed before the parameter, so the column must end with the entered
            // text, for example "%" + "xyz".
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " LIKE '%' + :" + parameterName,parameters,parameterName,parameterType);
        }

        private static string BuildDoesNotEndWithFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // The pattern built here is the same one EndsWith uses, only negated with NOT LIKE.
            return HandleNullEmptyValue(value,
                column + " IS NOT NULL",
                column + " <> ''",
                column + " NOT LIKE '%' + :" + parameterName, parameters, parameterName, parameterType);
        }

        private static string BuildContainsFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // Wildcards go on both sides of the parameter, so a match anywhere in the column
            // counts, for example "ab" matching "cabd".
            return HandleNullEmptyValue(value,
                column + " IS NULL",
                column + " = ''",
                column + " LIKE '%' + :" + parameterName + " + '%'", parameters, parameterName, parameterType);
        }

        private static string BuildNotContainsFilter(string column, string value, IList<FilterParameter> parameters, string parameterName, IType parameterType)
        {
            // An empty value yields "<> ''" instead of a pattern, so rows with an empty column are
            // excluded and rows with any text are kept.
            return HandleNullEmptyValue(value,
                column + " IS NOT NULL",
                column + " <> ''",
                column + " NOT LIKE '%' + :" + parameterName + " + '%'", parameters, parameterName, parameterType);
        }
    }
}
