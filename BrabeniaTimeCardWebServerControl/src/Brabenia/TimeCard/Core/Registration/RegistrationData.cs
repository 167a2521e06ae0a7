/*
 * Writes the page's registration data into the registration, settings and partner rows and saves
 * them. It then sends the customer data to the registration server. A refusal by the server leaves
 * the saved rows in place. The contact person's stored consents, read through Consent, go both
 * into the stored registration and into what is sent.
 */
using System.Linq;
using System.Threading.Tasks;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using LicenceDataContracts;

namespace Brabenia.TimeCard.Core.Registration
{
    /// <summary>
    /// Stores the installation's registration data and hands it to the registration server.
    /// </summary>
    public static class RegistrationData
    {
        /// <summary>
        /// Stores the customer's registration data, the contact person and the partner's remote
        /// maintenance account (a password left empty keeps the stored one), then sends the data
        /// with the contact person's consents to the registration server. A partner number the
        /// installation does not hold yet is resolved by that server.
        /// </summary>
        public static async Task<ErrorResultViewCore> UpdateRegistrationDataInternal(RegistrationDataViewCore data, ContextTIMECARD ctx)
        {
            // Without an existing, undeleted contact person the method returns Code 1 and nothing
            // is stored.
            var contact = ctx.tblPERSON.FirstOrDefault(t => t.Id == data.ContactPersonId && !t.Deleted);
            if (contact == null)
                return new ErrorResultViewCore { Code = 1, Text = "Eine Kontaktperson muss ausgewählt werden." };

            // The single registration row is reused, or one is added.
            var registration = ctx.GetClientRegistrationData();
            if (registration == null)
                registration = ctx.tblREGISTRATIONDATA.Add(new tblREGISTRATIONDATA());
            registration.CompanyName = data.CompanyName;
            registration.Firstname = data.FirstName;
            registration.Surname = data.LastName;
            registration.Street = data.Street;
            registration.PostCode = data.PostalCode;
            registration.City = data.City;
            registration.Country = data.Country;
            registration.Email = data.CustomerEMail;
            // The consent comes from the contact person's user settings, not from the page.
            registration.Informing = Consent(ctx, contact.Id, tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION);
            // The contact person's id is stored under the key name read from the first row of
            // viewSettingsKeyname.
            tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.Select(t => t.KeyContactPersonId).First(), data.ContactPersonId, ctx);

            var partner = ctx.GetPartner();
            // A partner row is added only when a user name, password or licence is given. With all
            // three empty and no partner, none is created.
            if (partner == null && !(string.IsNullOrEmpty(data.UserName) && string.IsNullOrEmpty(data.Password) && string.IsNullOrEmpty(data.License)))
                partner = ctx.tblPARTNER.Add(new tblPARTNER());
            if (partner != null)
            {
                // An existing partner takes the page's values, so empty fields clear the stored
                // user name and licence.
                partner.UserName = data.UserName;
                partner.License = data.License;
                if (!string.IsNullOrEmpty(data.Password))
                    partner.Password = data.Password;
            }
            // Saved before the server is asked, so the data stays stored when the transfer fails.
            ctx.SaveChanges();

            // The two marker values mean the installation already holds a partner number. For
            // example, with "tCPNrExists" the stored PartnerToken is sent instead, or null when
            // there is no partner.
            bool newPartnerCode = !string.IsNullOrEmpty(data.PartnerCode) && data.PartnerCode != "tCPNrExists" && data.PartnerCode != "tCPNrExistsWithLicense";
            var answer = await new RegistrationServerClient().RegisterAsync(new RegistrationInput
            {
                Client = new global::Licence.Responses.EnterpriseResult2
                {
                    pName = data.CompanyName,
                    pFirstname = data.FirstName,
                    pSurname = data.LastName,
                    pStreet = data.Street,
                    pPostalCode = data.PostalCode,
                    pCity = data.City,
                    pCountry = data.Country,
                    pEmail = data.CustomerEMail,
                    pPartnerCode = newPartnerCode ? data.PartnerCode : partner?.PartnerToken,
                    pInforming = registration.Informing,
                    pMarketing = Consent(ctx, contact.Id, tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION),
                },
                pContactPerson = contact.Surname + ", " + contact.Firstname,
                pResendEMail = data.ResendEMail,
            });
            // A refusal returns Code 13 with the server's message. An exception from RegisterAsync
            // is not caught here.
            if (!answer.pAccepted)
                return new ErrorResultViewCore { Code = 13, Text = "Die Registrierungsdaten wurden gespeichert, aber nicht übertragen:\n" + answer.pMessage };
            return new ErrorResultViewCore { Code = 0, Text = "Die Registrierungsdaten wurden gespeichert und übertragen." };
        }

        private static bool Consent(ContextTIMECARD ctx, int personId, string key)
        {
            // A missing setting, or one without a value, counts as no consent.
            return ctx.tblUSERSETTINGS.Where(t => t.refPerson == personId && t.Key == key).Select(t => t.BooleanValue).FirstOrDefault() ?? false;
        }
    }
}
