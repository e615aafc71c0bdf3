/*
 * Serializable filter types that build a filter tree for a reporting query. Leaf filters derive
 * from QueryFilter, which holds a property name and flags, and add a single value, a bounded
 * interval or a relative time span. QueryFilterAnd and QueryFilterOr are QueryFilterNode
 * subclasses that join two IQueryFilter children, so trees of any depth can be built. Each leaf
 * copy constructor copies the shared flags through the base copy constructor, then copies its own
 * fields.
 */
using System;

namespace Miletia.ReportingEngine.Query.Filters
{
    [Serializable]
    public class QueryTimeSpanFilter : QueryFilter
    {
        /// <summary>
        /// Inside this class the nested enum hides System.TimeSpan, so other code must write
        /// QueryTimeSpanFilter.TimeSpan, as the templates do.
        /// </summary>
        public enum TimeSpan
        {
            OneDay,
            TwoDays,
            ThreeDays,
            OneWeek,
            TwoWeeks,
            OneMonth,
            OneYear
        }

        public QueryTimeSpanFilter()
        {
        }

        public QueryTimeSpanFilter(QueryTimeSpanFilter filter)
            : base(filter)
        {
            Time = filter.Time;
        }

        public TimeSpan Time { get; set; }
    }

    [Serializable]
    public abstract class QueryFilter : IQueryFilter
    {
        protected QueryFilter()
        {
        }

        protected QueryFilter(QueryFilter filter)
        {
            Hidden = filter.Hidden;
            Inverse = filter.Inverse;
            NeedJoin = filter.NeedJoin;
            Property = filter.Property;
            // GroupFilter is not taken from the source, so a copy always starts with GroupFilter
            // false.
            GroupFilter = false;
        }

        public string Property { get; set; }
        public bool Inverse { get; set; }
        public bool Hidden { get; set; }
        public bool NeedJoin { get; set; }
        public bool GroupFilter { get; set; }
    }

    [Serializable]
    public class QueryFilterAnd : QueryFilterNode
    {
    }

    [Serializable]
    public class QueryFilterNode : IQueryFilter
    {
        /// <summary>
        /// Either side may be a leaf or another node; the templates nest an And inside an And to
        /// join three conditions.
        /// </summary>
        public IQueryFilter Left { get; set; }
        public IQueryFilter Right { get; set; }
        public bool Inverse { get; set; }
        public bool GroupFilter { get; set; }
    }

    [Serializable]
    public class QueryFilterOr : QueryFilterNode
    {
    }

    [Serializable]
    public class QueryIntervalFilter : QueryFilter
    {
        public QueryIntervalFilter()
        {
        }

        public QueryIntervalFilter(QueryIntervalFilter filter)
            : base(filter)
        {
            MaxValue = filter.MaxValue;
            MaxValueIncluded = filter.MaxValueIncluded;
            MinValue = filter.MinValue;
            MinValueIncluded = filter.MinValueIncluded;
        }

        /// <summary>
        /// Each bound is paired with its Included flag, and the copy constructor copies all four
        /// fields.
        /// </summary>
        public IComparable MinValue { get; set; }
        public bool MinValueIncluded { get; set; }
        public IComparable MaxValue { get; set; }
        public bool MaxValueIncluded { get; set; }
    }

    [Serializable]
    public class QueryValueFilter : QueryFilter
    {
        public QueryValueFilter()
        {
        }

        public QueryValueFilter(QueryValueFilter filter)
            : base(filter)
        {
            Value = filter.Value;
        }

        /// <summary>
        /// Typed as object because callers store mixed kinds, for example the string "1" and the
        /// boolean false in DevicesListBaseQuery.
        /// </summary>
        public object Value { get; set; }
    }
}
