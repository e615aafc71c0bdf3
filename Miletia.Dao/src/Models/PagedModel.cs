using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Miletia.Dao.Models
{
    /// <summary>
    /// Describes a list of <typeparamref name="T"/> possibly being part of a larger-paginated set of results.
    /// </summary>
    public class PagedModel<T>
        where T: IUiModel
    {
        /// <summary>
        /// Instanciates <see cref="PagedModel{T}"/>.
        /// </summary> 
        public PagedModel(IEnumerable<T> results, int totalRows)
        {
            // Results may be empty but not null; an empty page is still valid.
            if (results == null)
                throw new ArgumentNullException("results");

            // Zero is allowed, for a query with no match.
            if (totalRows < 0)
                throw new ArgumentOutOfRangeException("totalRows");

            // Copied into an array so the page is fixed once built.
            Results = results.ToArray();
            TotalRows = totalRows;
        }

        /// <summary>
        /// Instanciates <see cref="PagedModel{T}"/>.
        /// </summary>
        public PagedModel()
        {
            // Empty page with a total of zero.
            Results = Array.Empty<T>();
            TotalRows = 0;
        }

        /// <summary>
        /// A list of items satisfying the pagination query that was previously passed to grid service.
        /// </summary>
        [JsonProperty(PropertyName = "rows")]
        public T[] Results { get; private set; }

        /// <summary>
        /// Total, possibly unbounded number of items satisfying the query, that <see cref="Results"/> represents a subset of.
        /// </summary>
        [JsonProperty(PropertyName = "total")]
        public int TotalRows { get; private set; }
    }
}
