namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The settings of the mail server (AuthMode 1: user and password, 2: Office 365 application),
    /// and the address a test mail goes to.
    /// </summary>
    public class SettingsSMTPView
    {
        public string Serveradress { get; set; }
        public double? Port { get; set; }
        public bool Enabled { get; set; }
        public bool Security { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SenderMailAdress { get; set; }
        public bool Certificate { get; set; }
        public string CertificatePath { get; set; }
        public int AuthMode { get; set; }
        public string AppId365 { get; set; }
        public string ClientSecret365 { get; set; }
        public string Tenant365 { get; set; }
        public string TestMailAdress { get; set; }
    }
}
