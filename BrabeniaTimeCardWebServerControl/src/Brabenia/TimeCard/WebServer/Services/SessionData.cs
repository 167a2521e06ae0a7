namespace Brabenia.TimeCard.WebServer.Services
{
    /// <summary>
    /// The keys of the session's values.
    /// </summary>
    public static class SessionData
    {
        public const string WEBCLIENT = "Webclient";
    }
}
