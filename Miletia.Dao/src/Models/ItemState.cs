using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.Dao.Models
{
    /// <summary>
    /// Represents item state for jStree
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ItemState
    {
        /// <summary>
        /// Serialized as lowercase "closed" or "open" for the tree widget.
        /// </summary>
        [EnumMember(Value = "closed")]
        Closed,
        [EnumMember(Value = "open")]
        Open,
        // The web manager (Miletia.Web.Manager) names an open tree node expanded; it is written as "open".
        expanded = Open,
    }
}
