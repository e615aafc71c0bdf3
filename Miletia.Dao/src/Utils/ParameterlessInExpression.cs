using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Util;
using NHibernate;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Engine;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Defines an expression hat get projections without parameters
    /// </summary>
    /// <typeparam name="TArray"></typeparam>
    public class ParameterlessInExpression<TArray>
        : AbstractCriterion
    {
        private readonly IProjection _projection;
        private readonly object[] _values;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterlessInExpression{TArray}"/> class.
        /// </summary>
        /// <param name="projection">The projection.</param>
        /// <param name="values">The values.</param>
        public ParameterlessInExpression(IProjection projection, ICollection<TArray> values)
        {
            _projection = projection;
            // The values are copied here, so later changes to the source collection do not affect
            // the SQL.
            _values = values.Select(v => (object)v).ToArray();
        }

        /// <summary>
        /// Converts the conniditon to a SQL
        /// </summary>
        /// <param name="criteria">The criteria.</param>
        /// <param name="criteriaQuery">The criteria query.</param>
                /// <returns>The string with the SQL condition</returns>
        public override SqlString ToSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            // An empty IN list is not valid SQL, so a condition that is always false is emitted
            // instead.
            if (_values.Length == 0)
            {
                return new SqlString("1=0");
            }

            var sqlBuilder = new SqlStringBuilder();
            SqlString[] columnNames = CriterionUtil.GetColumnNames(null, _projection, criteriaQuery, criteria);

            for (int i = 0; i < columnNames.Length; i++)
            {
                SqlString column = columnNames[i];
                // A projection with several columns gets one IN test per column, joined with AND.
                if (i > 0) sqlBuilder.Add(" and ");
                sqlBuilder.Add(column)
                    .Add(" in (")
                    .Add(StringHelper.ToString(_values))
                    .Add(")");
            }
            return sqlBuilder.ToSqlString();
        }

        /// <summary>
        /// Gets the typed values.
        /// </summary>
        /// <param name="criteria">The criteria.</param>
        /// <param name="criteriaQuery">The criteria query.</param>
        /// <returns>A collection of typed values</returns>
        public override TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            // No parameters are bound, because the values are already inside the SQL text.
            return new TypedValue[0];
        }

        /// <summary>
        /// Gets the available projections
        /// </summary>
        /// <returns>A collection of available projections</returns>
        public override IProjection[] GetProjections()
        {
            return null;
        }

        #region To string
        public override string ToString()
        {
            return null;
        }
        #endregion
    }
}
