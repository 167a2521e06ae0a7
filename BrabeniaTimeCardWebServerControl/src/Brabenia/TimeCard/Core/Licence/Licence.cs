using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using LicenceDataContracts;

namespace Brabenia.TimeCard.Core.Licence
{
    /// <summary>
    /// Activation of licences at the licence server. A licence becomes the installation's only
    /// with the server's confirmation: the confirmed licences are stored with their token and a
    /// confirmation (tblLICENSE_CONFIRMATION); what the server refuses leaves nothing behind.
    /// </summary>
    public static class Licence
    {
        /// <summary>
        /// Activates the licence codes of the input; the codes the server refused, with why.
        /// </summary>
        public static async Task<List<LicenceError>> Activate(ContextTIMECARD ctx, ActivationInput4 input)
        {
            return Store(ctx, await new LicenceServerClient().ActivateAsync(input));
        }

        /// <summary>
        /// Asks for a test licence for the installation; the refusal, if the server gave none.
        /// </summary>
        public static async Task<List<LicenceError>> ActivateTestLicence(ContextTIMECARD ctx, ActivationTestLicenceInput2 input)
        {
            return Store(ctx, await new LicenceServerClient().ActivateTestLicenceAsync(input));
        }

        private static List<LicenceError> Store(ContextTIMECARD ctx, ActivationResult result)
        {
            foreach (var confirmed in result.pConfirmed)
            {
                var licence = ctx.tblLICENSE.FirstOrDefault(t => t.Key == confirmed.pLicenceCode);
                if (licence == null)
                    licence = ctx.tblLICENSE.Add(new tblLICENSE { Key = confirmed.pLicenceCode });
                licence.NameType = confirmed.pNameType;
                licence.Count = confirmed.pCount;
                licence.ActivationDate = confirmed.pActivationDate;
                licence.LicenseExpirationDate = confirmed.pExpirationDate;
                licence.LicenceSignature = confirmed.pSignature;
                licence.tblLICENSETOKEN.Add(new tblLICENSETOKEN { Token = confirmed.pToken, TokenExpiration = confirmed.pTokenExpiration, TokenSignature = confirmed.pTokenSignature });
                ctx.SaveChanges();
                Confirm(ctx, licence.Id);
            }
            ctx.SaveChanges();
            return result.pRefused.Select(t => new LicenceError
            {
                pLicenceCode = t.pLicenceCode,
                errorCode = t.pReason == RefusalReason.TestLicenceRefused ? Language.ErrorCode.LICSERVER_TESTLICENCE_REFUSED : Language.ErrorCode.LICSERVER_LICENCE_UNKNOWN
            }).ToList();
        }

        /// <summary>
        /// Records the licence server's confirmation of the licence (saved with the context).
        /// </summary>
        internal static void Confirm(ContextTIMECARD ctx, int licenceId)
        {
            ctx.tblLICENSE_CONFIRMATION.Add(new tblLICENSE_CONFIRMATION { refLicense = licenceId, Confirmed = DateTime.Now });
        }
    }
}
