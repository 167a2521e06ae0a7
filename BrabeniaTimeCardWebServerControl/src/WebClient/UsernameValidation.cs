using System;
using System.Collections.Generic;
using System.Linq;

namespace WebClient
{
    /// <summary>
    /// Checks the names a person is to sign in with against the names the program itself signs in
    /// to the database with.
    /// </summary>
    public static class UsernameValidation
    {
        /// <summary>
        /// The sign-in names of the program's own services (see Webclient.InitConnectionAsAgent).
        /// </summary>
        private static readonly string[] reservedNames = { "BrabeniaAgent" };

        /// <summary>
        /// False when one of the names is reserved; empty names are not checked.
        /// </summary>
        public static bool IsValid(IEnumerable<string> userNames)
        {
            return !userNames.Where(t => !string.IsNullOrWhiteSpace(t))
                .Any(t => reservedNames.Any(r => string.Equals(r, t.Trim(), StringComparison.OrdinalIgnoreCase)));
        }
    }
}
