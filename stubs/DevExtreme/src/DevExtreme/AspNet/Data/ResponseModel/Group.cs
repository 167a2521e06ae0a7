// Stand-in for DevExtreme.AspNet.Data.ResponseModel.Group (DevExtreme.AspNet.Data): one group of a
// grouped load result.
using System.Collections;
using Newtonsoft.Json;

namespace DevExtreme.AspNet.Data.ResponseModel
{
    internal class Group
    {
        [JsonProperty("key")]
        public object Key { get; set; }

        /// <summary>
        /// Subgroups, the rows of the last level, or null for a collapsed last level.
        /// </summary>
        [JsonProperty("items")]
        public IList Items { get; set; }

        /// <summary>
        /// How many subgroups or rows the group holds.
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
