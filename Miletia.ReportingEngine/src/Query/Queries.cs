/*
 * Describes a reporting query as plain serializable data: an identifier, selected QueryProperty
 * columns, sort orders, a filter tree, an optional sample window and an NHibernate result
 * transformer. QueryDistinct, QueryCount and QueryGroup wrap a property name in a function-style
 * string and keep the bare name as the alias. ReportingQuery's two virtual hooks do nothing here;
 * template subclasses override them to add or drop helper properties.
 */
using System;
using System.Collections.Generic;
using NHibernate.Transform;
using Miletia.Manager.Common.Domain.Common;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Query
{
    [Serializable]
    public class ReportingQuery : IReportingQuery
    {
        public ReportingQuery(string identifier)
        {
            QueryIdentifier = identifier;
            // Properties and Orders stay null after this constructor, so a subclass must assign
            // Properties before it adds to it, as DevicesListBaseQuery does.
            NeedDeviceFilter = false;
        }

        /// <summary>
        /// Both hooks are empty in the base class, so calling them on a plain ReportingQuery leaves
        /// Properties unchanged.
        /// </summary>
        public virtual void AddAutomaticallyNeededProperties()
        {
        }

        public virtual void RemoveNoMoreNeededProperties()
        {
        }

        public string QueryIdentifier { get; private set; }
        public bool NeedDeviceFilter { get; set; }
        public bool Modified { get; set; }
        public List<QueryProperty> Properties { get; set; }
        public List<QueryOrder> Orders { get; set; }
        public IQueryFilter Filter { get; set; }
        public QuerySample Sample { get; set; }
        public IResultTransformer Transformer { get; set; }
    }

    [Serializable]
    public class QueryDistinct : QueryProperty
    {
        /// <summary>
        /// The string argument selects the (string, string) base constructor, so
        /// QueryDistinct("AgentIdentifier") gets Property "distinct(AgentIdentifier)", Alias
        /// "AgentIdentifier" and ForceJoin false.
        /// </summary>
        public QueryDistinct(string property)
            : base(string.Format("distinct({0})", property), property)
        {
        }

        public QueryDistinct(string property, string alias)
            : base(string.Format("distinct({0})", property), alias)
        {
        }
    }

    [Serializable]
    public class QuerySample
    {
        public int Begin { get; set; }
        public int Size { get; set; }
    }

    [Serializable]
    public class QueryCount : QueryProperty
    {
        public QueryCount(string property)
            : base(string.Format("count({0})", property), property)
        {
        }

        public QueryCount(string property, string alias)
            : base(string.Format("count({0})", property), alias)
        {
        }
    }

    [Serializable]
    public class QueryGroup : QueryProperty
    {
        public QueryGroup(string property)
            : base(string.Format("groupby({0})", property), property)
        {
        }

        public QueryGroup(string property, string alias)
            : base(string.Format("groupby({0})", property), alias)
        {
        }
    }

    [Serializable]
    public class QueryOrder
    {
        /// <summary>
        /// The aliases share the underlying values, so each of the six names maps to one of two
        /// values; for example, DESC and Descending are equal.
        /// </summary>
        public enum Type
        {
            Ascending,
            Descending,
            // Names of the web manager's grids.
            Asc = Ascending,
            ASC = Ascending,
            Desc = Descending,
            DESC = Descending
        }

        public string Property { get; set; }
        public Type OrderType { get; set; }
    }

    [Serializable]
    public class QueryProperty
    {
        /// <summary>
        /// Both constructors set NeedJoin to true, but only this one sets ForceJoin, which defaults
        /// to false.
        /// </summary>
        public QueryProperty(string property, bool forceJoin = false)
        {
            Property = property;
            NeedJoin = true;
            ForceJoin = forceJoin;
        }

        public QueryProperty(string property, string alias)
        {
            Property = property;
            // A blank or whitespace alias becomes null; for example, QueryCount("Id", " ") ends up
            // with no alias.
            Alias = string.IsNullOrWhiteSpace(alias) ? null : alias;
            NeedJoin = true;
        }

        public string Property { get; private set; }
        public string Alias { get; private set; }
        public bool Hidden { get; set; }
        public bool ExportHidden { get; set; }
        public bool ExportShow { get; set; }
        public bool NeedJoin { get; set; }
        public bool IdForCount { get; set; }
        public bool ForceJoin { get; private set; }
    }
}
