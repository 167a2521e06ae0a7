// Stand-in for DevExtreme.AspNet.Data.ResponseModel.LoadResult (DevExtreme.AspNet.Data): what
// DataSourceLoader.Load returns and the Get… actions serialize with Json.NET.
using System.Collections;
using Newtonsoft.Json;

namespace DevExtreme.AspNet.Data.ResponseModel
{
    public class LoadResult
    {
        /// <summary>
        /// The page of rows, or of Group objects when the grid groups.
        /// </summary>
        [JsonProperty("data")]
        public IEnumerable Data { get; set; }

        /// <summary>
        /// Rows that pass the filter, before paging; sent only when the grid asks for it.
        /// </summary>
        [JsonProperty("totalCount", NullValueHandling = NullValueHandling.Ignore)]
        public int? TotalCount { get; set; }
    }
}
