using System;
using System.Data.Entity.Validation;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Data.Models
{
    /// <summary>
    /// Lookups and saving that the pages share.
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// The person the signed-in user works as: the represented person while acting as deputy,
        /// else the user's own person; 0 when no user is signed in.
        /// </summary>
        public static int GetCurrentPersonId(ContextTIMECARD ctx)
        {
            var login = ctx.viewLOGINDATA.FirstOrDefault();
            return login == null ? 0 : login.PersonDeputyId ?? login.PersonId;
        }

        /// <summary>
        /// "Surname, Firstname" of the current person.
        /// </summary>
        public static string GetCurrentPersonName(ContextTIMECARD ctx)
        {
            int personId = GetCurrentPersonId(ctx);
            var person = ctx.tblPERSON.Where(t => t.Id == personId).Select(t => new { t.Surname, t.Firstname }).FirstOrDefault();
            return person == null ? string.Empty : person.Surname + ", " + person.Firstname;
        }

        /// <summary>
        /// True when the user account of the person is locked.
        /// </summary>
        public static bool IsUserLocked(ContextTIMECARD ctx, int personId)
        {
            return ctx.tblUSER.Any(t => t.refPerson == personId && t.Locked);
        }

        /// <summary>
        /// Saves the context's changes. On failure the result gets code 99 and the error text,
        /// followed by the cause when showCause is set.
        /// </summary>
        public static bool SaveChanges(ContextTIMECARD ctx, ErrorResultView result, string errorText, bool showCause)
        {
            try
            {
                ctx.SaveChanges();
                return true;
            }
            catch (Exception ex)
            {
                result.Code = 99;
                result.Text = errorText;
                if (showCause)
                {
                    Exception cause = ex;
                    while (cause.InnerException != null)
                        cause = cause.InnerException;
                    string detail = ex is DbEntityValidationException validation
                        ? string.Join("; ", validation.EntityValidationErrors.SelectMany(t => t.ValidationErrors).Select(t => t.PropertyName + ": " + t.ErrorMessage))
                        : cause.Message;
                    result.Text += ": " + detail;
                }
                return false;
            }
        }
    }
}
