/*
 * Carries one page of grid data for JSON output under the keys page, total, records and rows. Rows
 * can hold any IGridModel implementation.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Miletia.Common.Api;

namespace Miletia.Dao.Grids
{
    public class ApiGridModel : IApiModel
    {
        [JsonProperty(PropertyName = "page")]
        public int Page { get; set; }

        [JsonProperty(PropertyName = "total")]
        public int Total { get; set; }

        [JsonProperty(PropertyName = "records")]
        public long Records { get; set; }

        [JsonProperty(PropertyName = "rows")]
        public IEnumerable<IGridModel> Rows { get; set; }
    }
}
