namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// No user has this name.
    /// </summary>
    public class InvalidUserException : LoginException
    {
    }
}
