// Stand-in for DevExtreme.AspNet.Mvc.DataSourceLoadOptionsBinder (DevExtreme ASP.NET MVC): reads the
// grid's load options from the request's query and form values.
using System;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevExtreme.AspNet.Mvc
{
    internal class DataSourceLoadOptionsBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            Func<string, string> read = key => bindingContext.ValueProvider.GetValue(key)?.AttemptedValue;
            var options = new DataSourceLoadOptions();

            int number;
            if (int.TryParse(read("skip"), out number))
                options.Skip = number;
            if (int.TryParse(read("take"), out number))
                options.Take = number;
            options.RequireTotalCount = string.Equals(read("requireTotalCount"), "true", StringComparison.OrdinalIgnoreCase);

            options.Sort = ReadSorting(read("sort"));
            options.Group = ReadSorting(read("group"));
            options.Filter = ParseJson(read("filter"));

            // The grid sends these JSON encoded ("\"Name\""); a plain value is taken as it is.
            var searchExpr = ParseJson(read("searchExpr"));
            if (searchExpr is JArray)
                options.SearchExpr = searchExpr.Select(t => (string)t).ToArray();
            else if (searchExpr != null)
                options.SearchExpr = new[] { (string)searchExpr };
            var searchOperation = ParseJson(read("searchOperation"));
            if (searchOperation != null)
                options.SearchOperation = (string)searchOperation;
            options.SearchValue = ParseJson(read("searchValue"));

            return options;
        }

        /// <summary>
        /// A list of {selector, desc, isExpanded} objects or of plain selectors.
        /// </summary>
        private static SortingInfo[] ReadSorting(string text)
        {
            var list = ParseJson(text) as JArray;
            if (list == null)
                return new SortingInfo[0];

            return list.Select(item => item.Type == JTokenType.String
                ? new SortingInfo { Selector = (string)item }
                : new SortingInfo
                {
                    Selector = (string)item["selector"],
                    Desc = (bool?)item["desc"] ?? false,
                    IsExpanded = (bool?)item["isExpanded"] ?? true
                }).ToArray();
        }

        /// <summary>
        /// Dates stay strings here; the loader converts each value to its field's type.
        /// </summary>
        private static JToken ParseJson(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    return JToken.ReadFrom(reader);
                }
            }
            catch (JsonReaderException)
            {
                return new JValue(text);
            }
        }
    }
}
