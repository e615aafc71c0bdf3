using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miletia.Manager.Common.Grid
{
   /// <summary>
   /// The JSON names below are fixed by JsonProperty, so renaming a C# property does not change the
   /// payload a grid client reads.
   /// </summary>
   [Serializable]
  public class GridModel<T>
  {
    [JsonProperty(PropertyName = "page")]
    public int Page { get; set; }

    [JsonProperty(PropertyName = "total")]
    public int Total { get; set; }

    /// <summary>
    /// Records is a long while Page and Total are int, so a row count can exceed the int range
    /// without the paging fields changing type.
    /// </summary>
    [JsonProperty(PropertyName = "records")]
    public long Records { get; set; }

    [JsonProperty(PropertyName = "rows")]
    public IEnumerable<T> Rows { get; set; }
  }

  /// <summary>
  /// This is just a simple implementation of <see cref="GridModel{T}"/> where T is <see cref="Object"/>
  /// </summary>
  [Serializable]
  public class GridModel : GridModel<Object>
  {
  }
}
