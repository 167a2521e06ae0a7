// Stand-in for the service contracts of the vendor's licence server (outside): what the program
// sends to activate licences, to ask for a test licence and to renew tokens, and what the server
// answers. Only the members the program uses.
using System;
using System.Collections.Generic;

namespace Licence.Responses
{
    /// <summary>
    /// The customer a licence is activated for.
    /// </summary>
    public class EnterpriseResult2
    {
        public string pName { get; set; }
        public string pFirstname { get; set; }
        public string pSurname { get; set; }
        public string pStreet { get; set; }
        public string pPostalCode { get; set; }
        public string pCity { get; set; }
        public string pCountry { get; set; }
        public string pEmail { get; set; }
        public string pPartnerCode { get; set; }
        public bool pInforming { get; set; }
        public bool pMarketing { get; set; }
        public string pServerURL { get; set; }
    }
}

namespace LicenceDataContracts
{
    /// <summary>
    /// The partner (intermediary) who sold the licence.
    /// </summary>
    public class IntermediaryResult
    {
        public string pName { get; set; }
        public string pFirstname { get; set; }
        public string pSurname { get; set; }
        public string pStreet { get; set; }
        public string pPostalCode { get; set; }
        public string pCity { get; set; }
        public string pCountry { get; set; }
        public string pEmail { get; set; }
    }

    public class LicenceCodeAndDate
    {
        public string pLicenceCode { get; set; }
        public DateTime pDate { get; set; }
    }

    /// <summary>
    /// A request to activate licence codes from a date on.
    /// </summary>
    public class ActivationInput4
    {
        public Licence.Responses.EnterpriseResult2 Client { get; set; }
        public IntermediaryResult Intermediary { get; set; }
        public string maschineName { get; set; }
        public string tcVersion { get; set; }
        public List<LicenceCodeAndDate> pLicences { get; set; }
    }

    /// <summary>
    /// A request for a test licence for the installation uuid.
    /// </summary>
    public class ActivationTestLicenceInput2
    {
        public string pName { get; set; }
        public string pFirstname { get; set; }
        public string pSurname { get; set; }
        public string pStreet { get; set; }
        public string pPostalCode { get; set; }
        public string pCity { get; set; }
        public string pCountry { get; set; }
        public string pEmail { get; set; }
        public string pPartnerCode { get; set; }
        public bool pInforming { get; set; }
        public string uuid { get; set; }
        public string maschineName { get; set; }
        public string tcVersion { get; set; }
    }

    /// <summary>
    /// A licence the server confirmed, with its signature and its token.
    /// </summary>
    public class ConfirmedLicence
    {
        public string pLicenceCode { get; set; }
        public string pNameType { get; set; }
        public int pCount { get; set; }
        public DateTime pActivationDate { get; set; }
        public DateTime pExpirationDate { get; set; }
        public string pSignature { get; set; }
        public Guid pToken { get; set; }
        public DateTime pTokenExpiration { get; set; }
        public string pTokenSignature { get; set; }
    }

    /// <summary>
    /// Why the server did not confirm a licence code or a token.
    /// </summary>
    public enum RefusalReason
    {
        LicenceUnknown = 1,
        TestLicenceRefused = 2,
        TokenUnknown = 3,
        LicenceExpired = 4,
    }

    public class Refusal
    {
        public string pLicenceCode { get; set; }
        public RefusalReason pReason { get; set; }
    }

    /// <summary>
    /// The server's answer: the licences it confirmed and the codes or tokens it refused.
    /// </summary>
    public class ActivationResult
    {
        public List<ConfirmedLicence> pConfirmed { get; set; } = new List<ConfirmedLicence>();
        public List<Refusal> pRefused { get; set; } = new List<Refusal>();
    }
}
