// Stand-in for DevExtreme.AspNet.Mvc.DataSourceLoadOptions (DevExtreme ASP.NET MVC): what a grid asks
// a Get… action for. DataSourceLoadOptionsBinder fills it from the request; `new
// DataSourceLoadOptions()` asks for everything, unfiltered and unsorted.
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using Newtonsoft.Json.Linq;

namespace DevExtreme.AspNet.Mvc
{
    [ModelBinder(typeof(DataSourceLoadOptionsBinder))]
    public class DataSourceLoadOptions
    {
        internal int Skip { get; set; }

        /// <summary>
        /// 0 takes every row.
        /// </summary>
        internal int Take { get; set; }

        internal bool RequireTotalCount { get; set; }

        internal SortingInfo[] Sort { get; set; } = new SortingInfo[0];

        internal SortingInfo[] Group { get; set; } = new SortingInfo[0];

        /// <summary>
        /// DevExtreme's filter array, or null.
        /// </summary>
        internal JToken Filter { get; set; }

        internal string[] SearchExpr { get; set; } = new string[0];

        internal string SearchOperation { get; set; } = "contains";

        internal JToken SearchValue { get; set; }
    }
}
