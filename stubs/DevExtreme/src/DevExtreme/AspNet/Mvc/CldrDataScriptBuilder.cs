// Stand-in for DevExtreme.AspNet.Mvc.CldrDataScriptBuilder (DevExtreme ASP.NET MVC): serves the
// CLDR data files of a folder as one script that loads them into Globalize.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Web.Mvc;

namespace DevExtreme.AspNet.Mvc
{
    public class CldrDataScriptBuilder
    {
        private string cldrPath = "~/";
        private string[] locales = new string[0];

        /// <summary>
        /// The folder that holds supplemental/*.json and main/&lt;locale&gt;/*.json.
        /// </summary>
        public CldrDataScriptBuilder SetCldrPath(string path)
        {
            cldrPath = path;
            return this;
        }

        public CldrDataScriptBuilder UseLocales(params string[] names)
        {
            locales = names;
            return this;
        }

        /// <summary>
        /// Folders that do not exist add nothing.
        /// </summary>
        public ActionResult Build()
        {
            string root = HostingEnvironment.MapPath(cldrPath) ?? cldrPath;
            var folders = new[] { Path.Combine(root, "supplemental") }.Concat(locales.Select(l => Path.Combine(root, "main", l)));
            var files = new List<string>();
            foreach (var folder in folders.Where(Directory.Exists))
                files.AddRange(Directory.GetFiles(folder, "*.json").OrderBy(f => f).Select(File.ReadAllText));

            return new ContentResult
            {
                Content = "Globalize.load(" + string.Join(",\n", files) + ");",
                ContentType = "application/javascript"
            };
        }
    }
}
