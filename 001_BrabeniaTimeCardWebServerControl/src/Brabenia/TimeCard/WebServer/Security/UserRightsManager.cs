using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Brabenia.TimeCard.DbMgr;

namespace Brabenia.TimeCard.WebServer.Security
{
    /// <summary>
    /// The rights of the signed-in user: what operations the user profile allows on each function.
    /// </summary>
    public class UserRightsManager
    {
        private readonly Dictionary<Function, Operation> rights = new Dictionary<Function, Operation>();

        /// <summary>
        /// True when every operation asked for is held on the function.
        /// </summary>
        public bool IsFunctionAllowed(Function function, Operation operations)
        {
            return rights.TryGetValue(function, out Operation held) && (held & operations) == operations;
        }

        /// <summary>
        /// Loads the rights of the user's profile, or of the user's elevated profile when elevated.
        /// </summary>
        public static void InitRightsManagerForPerson(ContextTIMECARD ctx, UserRightsManager rightsManager, string userName, int personId, bool elevated)
        {
            rightsManager.rights.Clear();
            var user = ctx.tblUSER.AsNoTracking().FirstOrDefault(t => t.UserName == userName && t.refPerson == personId);
            int? profileId = elevated ? user?.refUserProfileElevated : user?.refUserProfile;
            if (!profileId.HasValue)
                return;

            foreach (var right in ctx.tblUSERPROFILE_RIGHTS.AsNoTracking().Where(t => t.refUserProfile == profileId.Value).ToList())
            {
                rightsManager.rights.TryGetValue((Function)right.Function, out Operation held);
                rightsManager.rights[(Function)right.Function] = held | (Operation)right.Operations;
            }
        }
    }
}
