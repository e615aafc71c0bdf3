/*
 * Holds one labelled data series for a chart, written to JSON as label, data and backgroundColor,
 * with the color left out while it is null.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Miletia.Dao.Models
{
    [Serializable]
    public class ChartItem<T> : IChartItem
    {
        public ChartItem()
        {
            var type = typeof(T);
            // Both constructors run this check, so a T whose type is not marked serializable
            // throws SerializationException at creation; ChartItem<int> passes, while a plain
            // unmarked class fails.
            if (!type.IsSerializable)
            {
                throw new SerializationException(
                    $"Unable to create a ChartItem using the non serializable type: {type.FullName}");
            }
        }

        /// <summary>
        /// Chaining to this() runs the serializability check before Label and Data are set.
        /// </summary>
        public ChartItem(string label, T data)
            : this()
        {
            Label = label;
            Data = data;
        }

        [JsonProperty(PropertyName = "label")]
        public string Label { get; set; }
        
        [JsonProperty(PropertyName = "data")]
        public T Data { get; set; }
        
        [JsonProperty(PropertyName = "backgroundColor", DefaultValueHandling =  DefaultValueHandling.Ignore)]
        public string BackgroundColor { get; set; }
    }
}
