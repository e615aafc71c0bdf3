namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Generic paged model for lists.
    /// </summary>
    /// <typeparam name="T">Model to be listed.</typeparam>
    [Serializable]
    public class PagedModel<T>
        where T : IUiModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PagedModel{T}"/> class.
        /// </summary>
        /// <param name="results">Results list.</param>
        /// <param name="totalRows">Total amount of results.</param>
        public PagedModel(IEnumerable<T> results, int totalRows)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }

            // Zero is allowed, so an empty result set with a total of 0 is valid; only negative
            // totals are rejected.
            if (totalRows < default(int))
            {
                throw new ArgumentOutOfRangeException(nameof(totalRows));
            }

            // ToArray snapshots the sequence once, so later changes to the source or a lazy query
            // do not alter the page and it is not enumerated again on serialization.
            this.Results = results.ToArray();
            this.TotalRows = totalRows;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PagedModel{T}"/> class from empty results.
        /// </summary>
        public PagedModel()
        {
            // Serializes as "rows": [] rather than null, so a grid can always read the array.
            this.Results = new T[default(int)];
            this.TotalRows = default(int);
        }

        /// <summary>
        /// Gets the results.
        /// </summary>
        [JsonProperty(PropertyName = "rows")]
        public T[] Results { get; private set; }

        /// <summary>
        /// Gets the total rows.
        /// </summary>
        [JsonProperty(PropertyName = "total")]
        public int TotalRows { get; private set; }
    }
}
