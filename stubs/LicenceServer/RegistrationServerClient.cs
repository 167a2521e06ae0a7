// Stand-in for the client of the vendor's registration server (outside), which takes the
// customer's registration data and resolves partner numbers. This stand-in refuses every
// registration.
using System.Threading.Tasks;

namespace LicenceDataContracts
{
    /// <summary>
    /// The customer's registration data as the server takes it.
    /// </summary>
    public class RegistrationInput
    {
        public Licence.Responses.EnterpriseResult2 Client { get; set; }
        public string pContactPerson { get; set; }
        public bool pResendEMail { get; set; }
    }

    public class RegistrationResult
    {
        public bool pAccepted { get; set; }
        public string pMessage { get; set; }
    }

    public class RegistrationServerClient
    {
        public Task<RegistrationResult> RegisterAsync(RegistrationInput input)
        {
            return Task.FromResult(new RegistrationResult { pAccepted = false, pMessage = "Die Registrierung wurde vom Registrierungsserver abgelehnt." });
        }
    }
}
