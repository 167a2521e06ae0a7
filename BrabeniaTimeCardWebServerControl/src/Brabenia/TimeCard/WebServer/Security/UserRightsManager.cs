using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Brabenia.TimeCard.DbMgr;

namespace Brabenia.TimeCard.WebServer.Security
{
    /// <summary>
    /// The rights of the signed-in user: what operations the user profile allows on each function,
    /// as the user profile page stores them in ltblUSERPROFILE_FUNCTION.
    /// </summary>
    public class UserRightsManager
    {
        /// <summary>
        /// The operations beyond reading, inserting, changing and deleting; a profile holds them
        /// with the right to change.
        /// </summary>
        private const Operation ChangeOperations = Operation.Execute | Operation.Confirmation | Operation.Rights | Operation.Assign
            | Operation.ChangeStandardSetting | Operation.ShowTasks | Operation.Contact | Operation.ExecuteSet | Operation.ExecuteAdmin
            | Operation.ExecutePartial | Operation.ExecuteReverse | Operation.Recalc;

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

            foreach (var right in ctx.ltblUSERPROFILE_FUNCTION.AsNoTracking().Where(t => t.refUserProfile == profileId.Value).ToList())
            {
                Operation held = right.OnlySelfEntries ? Operation.OnlySelfEntries : right.OnlyInferiorEntries ? Operation.OnlyInferiorEntries : Operation.NONE;
                if (right.CanSelect == true)
                    held |= Operation.READ | (held == Operation.NONE ? Operation.AllEntries : Operation.NONE);
                if (right.CanInsert == true)
                    held |= Operation.CREATE;
                if (right.CanUpdate == true)
                    held |= Operation.UPDATE | ChangeOperations;
                if (right.CanDelete == true)
                    held |= Operation.DELETE;
                rightsManager.rights.TryGetValue((Function)right.refFunction, out Operation before);
                rightsManager.rights[(Function)right.refFunction] = before | held;
            }
        }

        /// <summary>
        /// True when the person is the installation's contact person (setting ContactPersonId).
        /// </summary>
        public static bool IsContactPerson(ContextTIMECARD ctx, int personId)
        {
            string key = ctx.viewSettingsKeyname.Select(t => t.KeyContactPersonId).FirstOrDefault();
            return personId > 0 && ctx.tblSETTINGS.Any(t => t.Key == key && t.IntValue == personId);
        }
    }
}
