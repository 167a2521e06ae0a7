namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// The account is not valid today.
    /// </summary>
    public class LoginDateRangeException : LoginException
    {
    }
}
