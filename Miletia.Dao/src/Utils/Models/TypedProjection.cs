/*
 * Wraps an NHibernate criteria projection and attaches a CLR Type, plus an optional Alias member
 * and Property name. Every IProjection member forwards unchanged to the wrapped projection, so the
 * generated SQL, types and aliases are exactly those of the inner projection. The generic subclass
 * takes Type from T, either around a given projection or from a property expression turned into a
 * projection by QueryUtils.GetPropertyProjection. The extra Type, Alias and Property data serve
 * callers and the Equals comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Type;

namespace Miletia.Dao.Utils.Models
{
    public class TypedProjection<T> : TypedProjection
    {
        public TypedProjection(IProjection projection) : base(projection, typeof(T))
        {
        }

        public TypedProjection(Expression<Func<T>> property) : base(QueryUtils.GetPropertyProjection(property), typeof(T))
        {
        }
    }

    public class TypedProjection : IProjection
    {
        /// <summary>
        /// Only stored; none of the forwarding members read it.
        /// </summary>
        public Type Type { get; }

        private readonly IProjection _projection;

        public TypedProjection(IProjection projection, Type type)
        {
            _projection = projection;
            Type = type;
        }

        public SqlString ToSqlString(ICriteria criteria, int position, ICriteriaQuery criteriaQuery)
        {
            return _projection.ToSqlString(criteria, position, criteriaQuery);
        }

        public SqlString ToGroupSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return _projection.ToGroupSqlString(criteria, criteriaQuery);
        }

        public IType[] GetTypes(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return _projection.GetTypes(criteria, criteriaQuery);
        }

        public IType[] GetTypes(string alias, ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return _projection.GetTypes(alias, criteria, criteriaQuery);
        }

        public TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return _projection.GetTypedValues(criteria, criteriaQuery);
        }

        public string[] GetColumnAliases(int position, ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return _projection.GetColumnAliases(position, criteria, criteriaQuery);
        }

        public string[] GetColumnAliases(string alias, int position, ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return _projection.GetColumnAliases(alias, position, criteria, criteriaQuery);
        }

        public string[] Aliases => _projection.Aliases;

        public bool IsGrouped => _projection.IsGrouped;

        public bool IsAggregate => _projection.IsAggregate;

        /// <summary>
        /// Neither constructor sets Alias or Property, so both must be assigned before Equals can
        /// ever return true.
        /// </summary>
        public MemberInfo Alias { get; set; }

        public string Property { get; set; }

        /// <summary>
        /// Returns true only when both sides have a non-null Alias and a non-blank Property and
        /// both pairs match. Two projections lacking either value compare unequal, even to
        /// themselves.
        /// </summary>
        public bool Equals(TypedProjection other)
        {
            if (Alias == null)
                return false;

            if (string.IsNullOrWhiteSpace(Property))
                return false;

            if (other.Alias == null)
                return false;

            if (string.IsNullOrWhiteSpace(other.Property))
                return false;

            return Alias == other.Alias && Property == other.Property;
        }
    }
}
