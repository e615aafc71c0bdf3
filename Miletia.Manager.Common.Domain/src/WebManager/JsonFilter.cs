/*
 * Models a grid filter as a tree: groupOp joins a list of rules, each a field/op/data triple, plus
 * nested groups. Static helpers build one in three ways. They parse a JSON string with
 * JavaScriptSerializer, take the first item of a string sequence, or wrap a GroupFilter as a
 * single equality rule. Clone copies the operator and the rules.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.WebManager
{
    public class JsonFilter
    {
        public string groupOp;

        /// <summary>
        /// Readonly only fixes the reference; the list itself is mutable. The initializer in
        /// GetJsonFilter(GroupFilter) adds to it rather than replacing it.
        /// </summary>
        public readonly List<JsonValueFilter> rules = new List<JsonValueFilter>();

        public readonly List<JsonFilter> groups = new List<JsonFilter>();

        /// <summary>
        /// Only the first string of a sequence is read; any other object type gives null. An empty
        /// sequence is not checked before Current is read.
        /// </summary>
        public static JsonFilter GetJsonFilter(object filters)
        {
            JsonFilter jsonFilter = null;
            if (filters is IEnumerable<string>)
            {
                var enumerator = (filters as IEnumerable<string>).GetEnumerator();
                enumerator.MoveNext();
                // Calls the string overload, which returns null for a null string.
                jsonFilter = GetJsonFilter(enumerator.Current);
            }
            return jsonFilter;
        }

        public static JsonValueFilter GetJsonValueFilter(string filter)
        {
            JsonValueFilter jsonFilter = null;
            if (filter != null)
            {
                var javaScriptSerializer = new JavaScriptSerializer();
                jsonFilter = javaScriptSerializer.Deserialize<JsonValueFilter>(filter);
            }
            return jsonFilter;
        }

        public static JsonFilter GetJsonFilter(string filter)
        {
            JsonFilter jsonFilter = null;
            if (filter != null)
            {
                var javaScriptSerializer = new JavaScriptSerializer();
                // Malformed JSON makes Deserialize throw; a null string returns null without
                // parsing.
                jsonFilter = javaScriptSerializer.Deserialize<JsonFilter>(filter);
            }
            return jsonFilter;
        }

        public static JsonFilter GetJsonFilter(GroupFilter groupFilter)
        {
            return new JsonFilter()
            {
                groupOp = "AND",
                rules =
                {
                    new JsonValueFilter()
                    {
                        // Example: Property "Name" and Value "pc1" give groupOp AND with one rule:
                        // field Name, op eq, data pc1. A null groupFilter throws here.
                        field = groupFilter.Property,
                        data = groupFilter.Value,
                        op = "eq"
                    }
                }
            };
        }

        /// <summary>
        /// Builds a new JsonValueFilter for each rule, so edits to the copy leave the source alone.
        /// Nested groups are not copied, and isGroupFilter stays false in every copied rule.
        /// </summary>
        public JsonFilter Clone()
        {
            var ret = new JsonFilter() { groupOp = this.groupOp };
            foreach (var rule in this.rules)
            {
                var ruleCopy = new JsonValueFilter()
                {
                    data = rule.data,
                    field = rule.field,
                    op = rule.op
                };
                ret.rules.Add(ruleCopy);
            }
            return ret;
        }

        #region JsonValueFilter

        public class JsonValueFilter
        {
            public string field;
            public string data;
            public string op;
            public bool isGroupFilter;
        }

        #endregion
    }
}
