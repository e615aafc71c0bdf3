/*
 * Models monitoring alert results. ModelMonitoring carries a rule's alert time and a list of
 * per-condition MonitoringAlertResult entries, each holding a raw Result and a
 * MonitoringAlertResultMap of named items. The map keeps an ordered key list next to a parallel
 * value list. Adding an existing key turns its entry into a list item, so repeated keys accumulate
 * rather than overwrite. MonitoringAlertResultItem wraps any object and lets a nested map be
 * looked up by key.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models
{
    [Serializable]
    public class ModelMonitoring : IModelMonitoring
    {
        #region Implements IModelMonitoring

        public int MessageNumber { get; set; }

        public string Message { get; set; }

        public string[] MessageParams { get; set; }

        public Guid MonitorRuleGuid { get; set; }

        public DateTime DateAlert { get; set; }

        public IList<MonitoringAlertResult> ConditionResults { get; set; }

        #endregion Implements IModelMonitoring
    }

   [Serializable]
    public class MonitoringAlertResult
    {
        public Guid ConditionTriggerGuid { get; set; }

        public string ConditionProperty { get; set; }

        public object Result { get; set; }

        public MonitoringAlertResultMap Values { get; set; }

        /// <summary>
        /// A list with several values is printed one "date - value" per line in local time, and a
        /// single-item list prints its value only. An empty list throws on resultValues[0], and a null
        /// Result throws as well.
        /// </summary>
        public override string ToString()
        {
            var strResult = string.Empty;
            // Results that are not a List<Monitoring.ResultValue> fall back to their own ToString.
            var resultValues = Result as List<Monitoring.ResultValue>;
            if (resultValues != null)
            {
                if (resultValues.Count > 1)
                {
                    foreach (var value in resultValues)
                    {
                        // ToLocalTime treats Utc and Unspecified dates as UTC and shifts them to
                        // the machine's zone; Local dates are left unchanged.
                        strResult += string.Format("{0} - {1} {2}", value.Date.ToLocalTime(), value.Value,
                            Environment.NewLine);
                    }
                }
                else
                    strResult = string.Format("{0} {1}", resultValues[0].Value, Environment.NewLine);
            }
            else
                strResult = Result.ToString();

            return strResult;
        }
    }

    [Serializable]
    public class MonitoringAlertResultMap
    {
        /// <summary>
        /// Keys and Values are parallel lists: index i of Keys names the item at index i of Values,
        /// so the two must always change together.
        /// </summary>
        private List<string> Keys { get; set; }

        private List<MonitoringAlertResultItem> Values { get; set; }


        public MonitoringAlertResultMap()
        {
            Keys = new List<string>();
            Values = new List<MonitoringAlertResultItem>();
        }

        /// <summary>
        /// Uses a linear search, and returns null rather than throwing when the key is missing.
        /// </summary>
        public MonitoringAlertResultItem this[string key]
        {
            get
            {
                MonitoringAlertResultItem result = null;

                if (Keys.Contains(key))
                {
                    var index = Keys.IndexOf(key);
                    result = Values[index];
                }

                return result;
            }
        }

        /// <summary>
        /// The first add of a key stores the item as it is, and the second wraps both items in a
        /// ListResultItem. Example: Add("cpu", a), Add("cpu", b), Add("cpu", c) leaves one key
        /// whose item has Items [a, b, c].
        /// </summary>
        public void Add(string key, MonitoringAlertResultItem value)
        {
            var isContainsKey = Keys.Contains(key);
            // IndexOf returns -1 for a new key, but the index is only used in the branch where the
            // key already exists.
            var index = Keys.IndexOf(key);


            if (isContainsKey == false)
            {
                Keys.Add(key);
                Values.Add(value);
            }
            else
            {
                // Once an entry wraps a list, further adds append to that same list.
                if (Values[index] is ListResultItem)
                {
                    ((ListResultItem)Values[index]).Items.Add(value);
                }
                else
                {
                    var existingItem = Values[index];
                    var items = new List<MonitoringAlertResultItem> {existingItem, value};
                    Values[index] = new ListResultItem(items);
                }
            }
        }

        public void Add(string key, Object value)
        {
            // Wraps the raw object so that it can sit in the same value list as nested maps and
            // list items.
            var helper = new MonitoringAlertResultItem(value);

            Add(key, helper);
        }

        [Serializable]
        private class ListResultItem : MonitoringAlertResultItem
        {
            /// <summary>
            /// Holds the same list instance that is passed to the base as its wrapped value, so
            /// items appended here are also visible through that value.
            /// </summary>
            public List<MonitoringAlertResultItem> Items;

            public ListResultItem(List<MonitoringAlertResultItem> items) : base(items)
            {
                Items = items;
            }
        }
    }

    [Serializable]
    public class MonitoringAlertResultItem
    {
        private Object value;

        public MonitoringAlertResultItem(Object value)
        {
            this.value = value;
        }

        public MonitoringAlertResultItem()
        {
        }

        public MonitoringAlertResultItem this[string key]
        {
            get
            {
                MonitoringAlertResultItem result = null;

                // Only a wrapped MonitoringAlertResultMap supports key lookup; on any other value
                // the lookup returns null.
                if (value is MonitoringAlertResultMap)
                    result = ((MonitoringAlertResultMap)value)[key];

                return result;
            }
        }

        public override string ToString()
        {
            // Throws when the parameterless constructor left the value null.
            return value.ToString();
        }
    }

    /// <summary>
    /// Result of a monitoring rule alert.
    /// </summary>
    public interface IModelMonitoring : IModel
    {
        Guid MonitorRuleGuid { get; set; }

        DateTime DateAlert { get; set; }

        IList<MonitoringAlertResult> ConditionResults { get; set; }
    }
}
