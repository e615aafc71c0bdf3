/*
 * Turns grid filter JSON into a query filter tree, and turns query result rows into keyed
 * dictionaries. ExtractGridFilters deserializes the JSON into GridFilters through the data
 * contract. The GridFilter and GridFilters classes keep the raw "op" and "groupOp" codes, and map
 * them to enums only when Operator or Linker is read. ExtractQueryFilter then builds an interval
 * or value filter for each rule and folds them into an And/Or tree. The two Format overloads read
 * each row as an object[] whose positions match the properties list by index: one for display, one
 * for export through a ReportingExportFormatter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Miletia.ReportingEngine.Grid
{
    /// <summary>
    /// Turns grid filter JSON into query filters and turns query rows into keyed records for
    /// display or export.
    /// </summary>
    public class GridAdapter
    {
        /// <summary>
        /// Returns null for a null or empty array. A new serializer and stream are built for each
        /// string, and malformed JSON throws from ReadObject instead of being skipped.
        /// </summary>
        public GridFilters ExtractGridFilters(string[] jsonFilters)
        {
            GridFilters gridFilters = null;
            if (jsonFilters != null && jsonFilters.Length > 0)
            {
                // Each string is parsed, but only the last one parsed is returned.
                foreach (var jsonFilter in jsonFilters)
                {
                    var dataContractJsonSerializer = new DataContractJsonSerializer(typeof(GridFilters));
                    var filterMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonFilter));
                    gridFilters = dataContractJsonSerializer.ReadObject(filterMemoryStream) as GridFilters;
                }
            }

            return gridFilters;
        }

        /// <summary>
        /// Returns null when gridFilters is null or its rules array is empty. The switch reads
        /// filter.Operator, so an unknown "op" code throws here, while the rules are being
        /// converted.
        /// </summary>
        public IQueryFilter ExtractQueryFilter(GridFilters gridFilters)
        {
            IQueryFilter queryFilter = null;
            if (gridFilters != null)
            {
                // Filters are combined left to right with the group linker. Example: a, b, c with
                // AND give ((a AND b) AND c).
                foreach (var filter in gridFilters.Filters)
                {
                    QueryFilter oQueryFilter = null;
                    // IsIn and IsNotIn have no case, so oQueryFilter stays null for them.
                    switch (filter.Operator)
                    {
                        // The value is passed through as the raw string. Example: "lt" with "5"
                        // gives MaxValue "5" with no minimum. LessOrEqual differs only by setting
                        // MaxValueIncluded.
                        case GridFilterOperator.LessThan:
                            oQueryFilter = new QueryIntervalFilter { Property = filter.Property, MaxValue = filter.Value };
                            break;
                        case GridFilterOperator.LessOrEqual:
                            oQueryFilter = new QueryIntervalFilter { Property = filter.Property, MaxValue = filter.Value, MaxValueIncluded = true };
                            break;
                        // The greater-than pair mirrors the less-than pair on the minimum side.
                        // Example: "ge" with "5" gives MinValue "5" with MinValueIncluded set.
                        case GridFilterOperator.GreaterThan:
                            oQueryFilter = new QueryIntervalFilter { Property = filter.Property, MinValue = filter.Value };
                            break;
                        case GridFilterOperator.GreaterOrEqual:
                            oQueryFilter = new QueryIntervalFilter { Property = filter.Property, MinValue = filter.Value, MinValueIncluded = true };
                            break;
                        case GridFilterOperator.Equal:
                        case GridFilterOperator.BeginWith:
                        case GridFilterOperator.EndWith:
                        case GridFilterOperator.Contains:
                            {
                                // A value with '|' is a range "min|max", and a blank side means
                                // that side has no bound. Example: "10|" gives min 10 and no max.
                                var index = filter.Value.IndexOf('|');
                                // The value is split at the first '|' only. Example: "1|2|3" gives
                                // min "1" and max "2|3".
                                if (index != -1)
                                {
                                    var minValue = filter.Value.Substring(0, index);
                                    // Whitespace-only counts as blank. Example: " |5" gives no
                                    // minimum and max "5".
                                    if (string.IsNullOrWhiteSpace(minValue))
                                    {
                                        minValue = null;
                                    }

                                    var maxValue = filter.Value.Substring(index + 1);
                                    if (string.IsNullOrWhiteSpace(maxValue))
                                    {
                                        maxValue = null;
                                    }

                                    // The range ignores whether the operator was equal,
                                    // begins-with, ends-with or contains.
                                    oQueryFilter = new QueryIntervalFilter { Property = filter.Property, MinValue = minValue, MaxValue = maxValue };
                                }
                                else
                                {
                                    object value;
                                    bool bValue;
                                    // bool.TryParse accepts "true" or "false" in any letter case,
                                    // but not "1" or "0". So an equal rule with "1" goes through
                                    // GetMatchValue and stays "1".
                                    if (bool.TryParse(filter.Value, out bValue))
                                    {
                                        // Booleans are sent as "1"/"0" strings for positive
                                        // matches.
                                        value = bValue ? "1" : "0";
                                    }
                                    else
                                    {
                                        // This check is exact and case-sensitive, and it runs
                                        // before any wildcard is added. So begins-with "null"
                                        // gives a null value rather than "null*", while "NULL" is
                                        // matched as text.
                                        switch (filter.Value)
                                        {
                                            // The literal text "null" asks for a null comparison.
                                            case "null":
                                                value = null;
                                                break;
                                            default:
                                                // Adds the '*' wildcards for begins-with, ends-with
                                                // and contains. An equal rule keeps its value
                                                // unchanged.
                                                value = GetMatchValue(filter);
                                                break;
                                        }
                                    }

                                    oQueryFilter = new QueryValueFilter { Property = filter.Property, Value = value };
                                }
                                break;
                            }
                        case GridFilterOperator.NotEqual:
                        case GridFilterOperator.NotBeginWith:
                        case GridFilterOperator.NotEndWith:
                        case GridFilterOperator.NotContain:
                            {
                                // Ranges are parsed exactly as in the positive branch, and the
                                // interval built here is also given Inverse below.
                                var index = filter.Value.IndexOf('|');
                                if (index != -1)
                                {
                                    var minValue = filter.Value.Substring(0, index);
                                    if (string.IsNullOrWhiteSpace(minValue))
                                    {
                                        minValue = null;
                                    }

                                    var maxValue = filter.Value.Substring(index + 1);
                                    if (string.IsNullOrWhiteSpace(maxValue))
                                    {
                                        maxValue = null;
                                    }

                                    oQueryFilter = new QueryIntervalFilter { Property = filter.Property, MinValue = minValue, MaxValue = maxValue };
                                }
                                else
                                {
                                    object value;
                                    bool bValue;
                                    if (bool.TryParse(filter.Value, out bValue))
                                    {
                                        // In the negated branch a boolean stays a bool, not
                                        // "1"/"0".
                                        value = bValue;
                                    }
                                    else
                                    {
                                        switch (filter.Value)
                                        {
                                            case "null":
                                                value = null;
                                                break;
                                            default:
                                                // For the negated codes GetMatchValue adds the same
                                                // wildcards as for their positive forms. Example:
                                                // not-contain "x" gives "*x*" with Inverse set. A
                                                // not-equal rule keeps its value as is.
                                                value = GetMatchValue(filter);
                                                break;
                                        }
                                    }

                                    oQueryFilter = new QueryValueFilter { Property = filter.Property, Value = value };
                                }
                                // The negated operators reuse the positive filters with Inverse
                                // set.
                                oQueryFilter.Inverse = true;
                                break;
                            }
                    }

                    // A rule that produced no filter (IsIn, IsNotIn) as the first rule leaves
                    // queryFilter null, so the next rule becomes the root. A later such rule
                    // becomes a null Right side.
                    if (queryFilter != null)
                    {
                        // Linker throws on any groupOp other than "AND" or "OR", and only when
                        // there is a second rule to combine.
                        switch (gridFilters.Linker)
                        {
                            case GridFiltersLinker.And:
                                queryFilter = new QueryFilterAnd { Left = queryFilter, Right = oQueryFilter };
                                break;
                            case GridFiltersLinker.Or:
                                queryFilter = new QueryFilterOr { Left = queryFilter, Right = oQueryFilter };
                                break;
                        }
                    }
                    else
                    {
                        queryFilter = oQueryFilter;
                    }
                }
            }

            return queryFilter;
        }

        /// <summary>
        /// Only rows that are object[] produce a record, so the result can be shorter than data.
        /// Each row must hold at least properties.Count entries. Extra entries are ignored. The
        /// alias is used as the key when it is not blank and useAliasAsKey is true.
        /// </summary>
        public IList<object> Format(IList<QueryProperty> properties, IList<object> data, bool useAliasAsKey = true)
        {
            IList<object> result = new List<object>();
            foreach (var row in data)
            {
                object[] rowValues = row as object[];
                if (rowValues != null)
                {
                    IDictionary<string, object> oResult = new Dictionary<string, object>();
                    for (int i = 0; i < properties.Count; i++)
                    {
                        // Dots are removed from property paths, so "Agent.Name" becomes the key
                        // "AgentName".
                        string key = !string.IsNullOrWhiteSpace(properties[i].Alias) && useAliasAsKey ? properties[i].Alias : properties[i].Property.Replace(".", "");
                        // An aggregate key such as "groupby(Name)" is reduced to its inner text
                        // "Name".
                        var m = Regex.Match(key, @"groupby\(([a-zA-Z].*)\)");
                        // The regex runs after the alias is chosen, so an alias of this shape is
                        // reduced too. It is case-sensitive and needs a letter first. So
                        // "GroupBy(Name)" and "groupby(1)" stay unchanged.
                        key = m.Success ? m.Groups[1].Value : key;
                        if (oResult.ContainsKey(key))
                        {
                            // If two columns give the same key, the later column wins.
                            oResult[key] = rowValues[i];
                        }
                        else
                        {
                            oResult.Add(key, rowValues[i]);
                        }
                    }

                    result.Add(oResult);
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike the display overload, this one keeps dots in property keys and does not reduce
        /// groupby keys. Example: with forceUseProperty, Property "Agent.Name" with Alias "Agent"
        /// gives the key "Agent.Name", but "count(Id)" with Alias "Total" gives "Total".
        /// </summary>
        public IList<object> Format(ReportingExportFormatter reportingExportFormatter, IList<QueryProperty> properties, IList<object> data, CultureInfo cultureInfo, bool forceUseProperty = false)
        {
            IList<object> result = new List<object>();
            // DateTime values are written with ToString in the given culture.
            reportingExportFormatter.AddFormatter(typeof(DateTime), (o, info) => ((DateTime)o).ToString(cultureInfo));
            foreach (var row in data)
            {
                var rowValues = row as object[];
                if (rowValues != null)
                {
                    IDictionary<string, object> oResult = new Dictionary<string, object>();
                    for (int i = 0; i < properties.Count; i++)
                    {
                        // Hidden or export-hidden columns are left out unless ExportShow forces
                        // them in.
                        if ((!properties[i].Hidden && !properties[i].ExportHidden) || properties[i].ExportShow)
                        {
                            // With forceUseProperty the alias is still used for expressions that
                            // contain parentheses.
                            string key = !string.IsNullOrWhiteSpace(properties[i].Alias) && (!forceUseProperty || properties[i].Property.Contains("(") || properties[i].Property.Contains(")")) ? properties[i].Alias : properties[i].Property;
                            // Only the XML export rewrites keys. Other export types keep dots and
                            // spaces as chosen above.
                            if (reportingExportFormatter.ExportType == ExportType.XML)
                            {
                                // XML keys keep only letters and digits, and each word starts
                                // upper case. Example: "agent.last seen" gives "AgentLastSeen".
                                key = FormatProperty(key);
                            }

                            // The formatter receives the final key, which has already been
                            // rewritten for XML.
                            object value = reportingExportFormatter.Format(rowValues[i], cultureInfo, key);
                            // If two columns give the same key here, the first one wins.
                            if (!oResult.ContainsKey(key))
                            {
                                oResult.Add(key, value);
                            }
                        }
                    }

                    // A row whose columns are all hidden still adds an empty dictionary, so the
                    // row counts stay aligned.
                    result.Add(oResult);
                }
            }

            return result;
        }

        /// <summary>
        /// Begins-with, ends-with and contains rules (and their negations) match through the '*'
        /// wildcard, which the query builders turn into a LIKE. Example: begins-with "LAB" gives
        /// "LAB*". Other rules keep the value as it is.
        /// </summary>
        private static string GetMatchValue(GridFilter filter)
        {
            // Called only from the paths that are not a range, not "null" and not boolean, so the
            // value here never contains '|'. Any '*' already in the value is kept. Example:
            // contains "a*b" gives "*a*b*".
            switch (filter.Operator)
            {
                case GridFilterOperator.BeginWith:
                case GridFilterOperator.NotBeginWith:
                    return filter.Value + "*";
                case GridFilterOperator.EndWith:
                case GridFilterOperator.NotEndWith:
                    return "*" + filter.Value;
                case GridFilterOperator.Contains:
                case GridFilterOperator.NotContain:
                    return "*" + filter.Value + "*";
                default:
                    return filter.Value;
            }
        }

        /// <summary>
        /// Characters that are not letters or digits are dropped, and the next kept character is
        /// upper-cased. The first character is upper-cased too, and the rest keep their case.
        /// Example: "AGENT_id" gives "AGENTId". A key with no letters or digits gives an empty
        /// string. Char.ToUpper uses the current culture.
        /// </summary>
        private string FormatProperty(string property)
        {
            var result = new StringBuilder();
            bool upperCase = true;
            foreach (char c in property)
            {
                if (char.IsLetterOrDigit(c))
                {
                    result.Append(upperCase ? Char.ToUpper(c) : c);
                    upperCase = false;
                }
                else
                {
                    upperCase = true;
                }
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// The serializer fills only the DataMember members, including the private op field. Operator
    /// is computed and is not read from JSON. A missing key leaves its member null.
    /// </summary>
    [DataContract]
    public class GridFilter
    {
        [DataMember(Name = "field")]
        public string Property { get; set; }

        /// <summary>
        /// The raw grid code is stored as is and mapped when Operator is read; an unknown code
        /// throws only at that point.
        /// </summary>
        [DataMember(Name = "op")]
        string @operator;
        /// <summary>
        /// Codes are matched exactly and case-sensitively, so "EQ" throws. The mapping is redone on
        /// every read, and ExtractQueryFilter and GetMatchValue each read it.
        /// </summary>
        public GridFilterOperator Operator
        {
            get
            {
                switch (@operator)
                {
                    case "eq":
                        return GridFilterOperator.Equal;
                    case "ne":
                        return GridFilterOperator.NotEqual;
                    case "lt":
                        return GridFilterOperator.LessThan;
                    case "le":
                        return GridFilterOperator.LessOrEqual;
                    case "gt":
                        return GridFilterOperator.GreaterThan;
                    case "ge":
                        return GridFilterOperator.GreaterOrEqual;
                    case "bw":
                        return GridFilterOperator.BeginWith;
                    case "bn":
                        return GridFilterOperator.NotBeginWith;
                    case "in":
                        return GridFilterOperator.IsIn;
                    case "ni":
                        return GridFilterOperator.IsNotIn;
                    case "ew":
                        return GridFilterOperator.EndWith;
                    case "en":
                        return GridFilterOperator.NotEndWith;
                    case "cn":
                        return GridFilterOperator.Contains;
                    case "nc":
                        return GridFilterOperator.NotContain;
                    default:
                        throw new Exception("Unknown operator");
                }
            }
        }

        [DataMember(Name = "data")]
        public string Value { get; set; }
    }

    [DataContract]
    public class GridFilters
    {
        [DataMember(Name = "groupOp")]
        string @operator;
        /// <summary>
        /// A missing groupOp leaves the field null, which also falls to the throwing default.
        /// Matching is case-sensitive, so "and" throws as well.
        /// </summary>
        public GridFiltersLinker Linker
        {
            get
            {
                switch (@operator)
                {
                    case "AND":
                        return GridFiltersLinker.And;
                    case "OR":
                        return GridFiltersLinker.Or;
                    default:
                        throw new Exception("Unknown linker");
                }
            }
        }

        /// <summary>
        /// JSON without "rules" leaves Filters null, and ExtractQueryFilter's loop then throws on
        /// it.
        /// </summary>
        [DataMember(Name = "rules")]
        public GridFilter[] Filters { get; set; }
    }
}
