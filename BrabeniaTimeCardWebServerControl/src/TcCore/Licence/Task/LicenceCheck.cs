using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Newtonsoft.Json;

namespace TcCore.Licence.Task
{
    /// <summary>
    /// The check of the licences: their tokens are renewed at the licence server, and the outcome
    /// goes into tblLOG (CallSite "License", AdditionalInfo "TokenRenewing"), where the licence
    /// page reads it.
    /// </summary>
    public static class LicenceCheck
    {
        /// <summary>
        /// Renews the tokens of the licences (all of them with renewAll, else those that end
        /// within a week); the tokens of expired licences are not renewed. Returns 0, or -2 when
        /// the check failed. The contexts stand for the original's separate database logins
        /// (licences, tokens, employees, settings, the eAU database, the log); the check reads the
        /// licences, renews the tokens and writes the log.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> Check(ContextTIMECARD licenceCtx, ContextTIMECARD tokenCtx, ContextTIMECARD employeeCtx, ContextTIMECARD settingsCtx,
            bool renewAll, eAU_DbMgr.ContextEAU eauCtx, ContextTIMECARD logCtx)
        {
            try
            {
                DateTime now = DateTime.Now, due = now.AddDays(7);
                var tokens = tokenCtx.tblLICENSETOKEN.Where(t => renewAll || t.TokenExpiration < due).ToList();
                if (tokens.Count == 0)
                    return 0;
                var expired = licenceCtx.tblLICENSE.Where(t => t.LicenseExpirationDate < now).Select(t => t.Id).ToList();
                var outcome = tokens.Where(t => expired.Contains(t.refLicense))
                    .Select(t => new LicenceAndTokenError { Value = t.Token.ToString(), ReasonId = ErrorCode.LIC_EXPIRED }).ToList();
                var renew = tokens.Where(t => !expired.Contains(t.refLicense)).ToList();
                if (renew.Count > 0)
                {
                    var answer = await new LicenceDataContracts.LicenceServerClient().RenewTokensAsync(renew.Select(t => t.Token.ToString()));
                    foreach (var confirmed in answer.pConfirmed)
                    {
                        var token = renew.First(t => t.Token.ToString() == confirmed.pLicenceCode);
                        token.Token = confirmed.pToken;
                        token.TokenExpiration = confirmed.pTokenExpiration;
                        token.TokenSignature = confirmed.pTokenSignature;
                        Brabenia.TimeCard.Core.Licence.Licence.Confirm(tokenCtx, token.refLicense);
                        outcome.Add(new LicenceAndTokenError { Value = confirmed.pLicenceCode, ReasonId = ErrorCode.OK });
                    }
                    outcome.AddRange(answer.pRefused.Select(t => new LicenceAndTokenError { Value = t.pLicenceCode, ReasonId = Reason(t.pReason) }));
                    tokenCtx.SaveChanges();
                }
                Log(logCtx, nameof(LicenceAndTokenError), JsonConvert.SerializeObject(outcome));
                return 0;
            }
            catch (Http409ConfictException e)
            {
                Log(logCtx, typeof(Http409ConfictException).FullName, e.Message);
                return 0;
            }
            catch (Exception e)
            {
                Log(logCtx, "Exception", e.Message);
                return -2;
            }
        }

        private static ErrorCode Reason(LicenceDataContracts.RefusalReason reason)
        {
            switch (reason)
            {
                case LicenceDataContracts.RefusalReason.TokenUnknown: return ErrorCode.TOKEN_UNKNOWN;
                case LicenceDataContracts.RefusalReason.LicenceExpired: return ErrorCode.LIC_EXPIRED;
                default: return ErrorCode.UNEXPECTED;
            }
        }

        private static void Log(ContextTIMECARD ctx, string type, string message)
        {
            ctx.tblLOG.Add(new tblLOG { Type = type, Level = "INFO", CallSite = "License", AdditionalInfo = "TokenRenewing", Message = message, LoggedOnDate = DateTime.Now });
            ctx.SaveChanges();
        }
    }
}
