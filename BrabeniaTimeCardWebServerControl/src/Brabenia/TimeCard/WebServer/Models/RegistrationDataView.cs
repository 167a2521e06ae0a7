namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The registration data of the installation, its contact person and its partner (the
    /// partner's remote maintenance account: UserName, Password, License).
    /// </summary>
    public class RegistrationDataView
    {
        public string CompanyName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Street { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string CustomerEMail { get; set; }
        public int ContactPersonId { get; set; }
        public string PartnerCode { get; set; }
        public bool ResendEMail { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string License { get; set; }
        public bool IsRMMInit { get; set; }
        public string ManualServerURL { get; set; }
    }
}
