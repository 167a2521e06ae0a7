namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A way to sign in to the mail server.
    /// </summary>
    public class AuthModeView
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
