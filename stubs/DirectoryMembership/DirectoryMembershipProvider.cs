// Stand-in for System.Web.Security.ActiveDirectoryMembershipProvider, which Mono leaves
// unimplemented. The program calls ValidateUser, which signs in to the directory with the user's
// name and password, and GetAllUsers, which lists the directory's users. The directory is the
// connection string named by connectionStringName ("LDAP://host:port/base"); userDnFormat turns a
// user name into the name the directory signs in ("{0}" is the user name), and the attribute it
// names ("uid" in "uid={0},ou=people,...") holds the user names that GetAllUsers lists, signed in
// as connectionUsername with connectionPassword when they are given (anonymously otherwise).
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Web.Security;

namespace DirectoryMembership
{
    public class DirectoryMembershipProvider : MembershipProvider
    {
        private string directory;
        private string userDnFormat;
        private string userAttribute;
        private string connectionUsername;
        private string connectionPassword;

        public override void Initialize(string name, NameValueCollection config)
        {
            directory = ConfigurationManager.ConnectionStrings[config["connectionStringName"]].ConnectionString;
            userDnFormat = config["userDnFormat"] ?? "{0}";
            userAttribute = userDnFormat.Contains("={0}") ? userDnFormat.Substring(0, userDnFormat.IndexOf("={0}")) : "userPrincipalName";
            connectionUsername = config["connectionUsername"];
            connectionPassword = config["connectionPassword"];
            config.Remove("connectionStringName");
            config.Remove("userDnFormat");
            base.Initialize(name, config);
        }

        public override bool ValidateUser(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return false;
            try
            {
                using (var entry = new DirectoryEntry(directory, string.Format(userDnFormat, username), password, AuthenticationTypes.None))
                using (var searcher = new DirectorySearcher(entry, "(objectClass=*)") { SearchScope = SearchScope.Base })
                {
                    return searcher.FindOne() != null;
                }
            }
            catch (Exception ex) when (ex.GetType().Name == "LdapException" || ex is DirectoryServicesCOMException)
            {
                return false;
            }
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            var users = new MembershipUserCollection();
            using (var entry = new DirectoryEntry(directory, connectionUsername, connectionPassword, AuthenticationTypes.None))
            using (var searcher = new DirectorySearcher(entry, "(" + userAttribute + "=*)", new[] { userAttribute }, SearchScope.Subtree))
            using (var found = searcher.FindAll())
            {
                var names = found.Cast<SearchResult>().Select(r => r.Properties[userAttribute][0].ToString()).OrderBy(n => n).ToList();
                totalRecords = names.Count;
                foreach (string name in names.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize))
                    users.Add(new MembershipUser(Name, name, name, null, null, null, true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue));
            }
            return users;
        }

        public override string ApplicationName { get; set; }
        public override bool EnablePasswordReset => false;
        public override bool EnablePasswordRetrieval => false;
        /// <summary>
        /// These four are fixed at 0, and the matching configuration settings are ignored; the
        /// framework's ActiveDirectoryMembershipProvider reads maxInvalidPasswordAttempts,
        /// passwordAttemptWindow, minRequiredPasswordLength and
        /// minRequiredNonAlphanumericCharacters from its configuration.
        /// </summary>
        public override int MaxInvalidPasswordAttempts => 0;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override int MinRequiredPasswordLength => 0;
        public override int PasswordAttemptWindow => 0;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Hashed;
        public override string PasswordStrengthRegularExpression => string.Empty;
        public override bool RequiresQuestionAndAnswer => false;
        public override bool RequiresUniqueEmail => false;

        /// <summary>
        /// This and each member below throw NotSupportedException, whereas the framework's
        /// ActiveDirectoryMembershipProvider carries out operations such as ChangePassword,
        /// CreateUser, DeleteUser, GetUser and UpdateUser against the directory.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override string GetPassword(string username, string answer) => throw new NotSupportedException();
        public override MembershipUser GetUser(string username, bool userIsOnline) => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
    }
}
