namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The partner who looks after the installation: the registration data the registration
    /// server gave for the partner number, the partner's token, and the remote maintenance
    /// account (UserName, Password, License).
    /// </summary>
    public partial class tblPARTNER
    {
        public int Id { get; set; }
        public int? refRegistrationData { get; set; }
        public string PartnerToken { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string License { get; set; }

        public virtual tblREGISTRATIONDATA tblREGISTRATIONDATA { get; set; }
    }
}
