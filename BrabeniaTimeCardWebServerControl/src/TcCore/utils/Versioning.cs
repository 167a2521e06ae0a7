namespace TcCore.utils
{
    /// <summary>
    /// The program's name and version, from the assembly version (src/AsemblyAttributes.cs).
    /// </summary>
    public static class Versioning
    {
        public enum VersionApendix
        {
            Default,
            Classic,
            Milestone,
            Release,
        }

        public const string PROGRAM_NAME = "timeCard";

        public const VersionApendix VERSION_APENDIX = VersionApendix.Release;

        private static readonly System.Version AssemblyVersion = typeof(Versioning).Assembly.GetName().Version;

        /// <summary>
        /// major.minor.build.revision
        /// </summary>
        public static string Version => AssemblyVersion.ToString(4);

        /// <summary>
        /// major.minor.build
        /// </summary>
        public static string Version3 => AssemblyVersion.ToString(3);

        public static string FullName3 => Version3;

        public static string FullVersion => PROGRAM_NAME + " " + Version;

        /// <summary>
        /// major.minor.build and the hotfix number of the installation, two digits.
        /// </summary>
        public static string FullVersionWithHotfix(string hotfix)
        {
            return Version3 + "." + hotfix.PadLeft(2, '0');
        }
    }
}
