namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// The password is wrong.
    /// </summary>
    public class InvalidPasswordException : LoginException
    {
    }
}
