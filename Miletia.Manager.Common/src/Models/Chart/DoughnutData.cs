/*
 * Immutable label and value pair for a doughnut chart; Json.NET writes it as "label" and "value",
 * with T serialized as given.
 */
using Newtonsoft.Json;

namespace Miletia.Manager.Common.Models.Chart
{
    public class DoughnutData<T>
    {
        [JsonProperty(PropertyName = "label")]
        public string Label { get; }

        [JsonProperty(PropertyName = "value")]
        public T Value { get; }

        public DoughnutData(string label, T value)
        {
            Label = label;
            Value = value;
        }
    }
}
