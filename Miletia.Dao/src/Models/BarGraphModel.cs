using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Miletia.Dao.Models
{
    /// <summary>
    ///     Creates a simple graph from a list of values.
    /// </summary>
    [Serializable]
    public class BarGraphModel
    {
        /// <summary>
        /// Serialized as "labels", the x-axis entries of the chart.
        /// </summary>
        [JsonProperty(PropertyName = "labels")]
        public string[] Labels { get; }
        
        [JsonProperty(PropertyName = "datasets")]
        public IChartItem[] Datasets { get; }

        /// <summary>
        /// Both inputs are copied into arrays, so later changes to the source collections do not
        /// reach the model; null inputs throw.
        /// </summary>
        public BarGraphModel(IEnumerable<string> labels, IList<IChartItem> datasets)
        {
            Labels = labels.ToArray();
            Datasets = datasets.ToArray();
        }
    }
    
    /// <summary>
    /// Paging, search and sort parameters for a grid request.
    /// </summary>
    public class GridQuery
    {
        /// <summary>
        /// sortName defaults to null, meaning no explicit sort column; sortOrder defaults to "asc".
        /// </summary>
        public GridQuery(string search, int skip, int take, string sortName = null, string sortOrder = "asc")
        {
            Search = search;
            Skip = skip;
            Take = take;
            SortName = sortName;
            SortOrder = sortOrder;
        }
        
        /// <summary>
        /// Text that should be found in the results
        /// </summary>
        public string Search { get; }
        
        /// <summary>
        /// Number of rows to be skipped
        /// </summary>
        public int Skip { get; }
        
        /// <summary>
        /// Number of rows to take
        /// </summary>
        public int Take { get; }
        
        /// <summary>
        /// Property to be sorted
        /// </summary>
        public string SortName { get; }
        
        /// <summary>
        /// Sorting order (ASC/DESC)
        /// </summary>
        public string SortOrder { get; }
    }
}
