namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What the sign-in forms post.
    /// </summary>
    public class LoginUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public bool RememberMe { get; set; }
    }
}
