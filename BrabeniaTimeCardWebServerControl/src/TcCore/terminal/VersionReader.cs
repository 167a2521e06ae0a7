using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TcCore.terminal
{
    /// <summary>
    /// Reads which Terminal 3 release the firmware folder holds.
    /// </summary>
    public static class VersionReader
    {
        private static readonly Regex versionInName = new Regex(@"\d+\.\d+(\.\d+){0,2}");

        /// <summary>
        /// The highest version named in the names of the files in the folder (e.g.
        /// "T3_Update_5.1.2.tar" holds 5.1.2); null when the folder is missing or names none.
        /// </summary>
        public static Version GetActualVersion(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return null;
            return Directory.GetFiles(path)
                .Select(file => versionInName.Match(Path.GetFileName(file)))
                .Where(match => match.Success)
                .Select(match => Version.Parse(match.Value))
                .OrderByDescending(version => version)
                .FirstOrDefault();
        }
    }
}
