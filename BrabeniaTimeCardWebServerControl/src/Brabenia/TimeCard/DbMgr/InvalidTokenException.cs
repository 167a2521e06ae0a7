namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// The sign-in token could not be confirmed.
    /// </summary>
    public class InvalidTokenException : LoginException
    {
    }
}
