namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// The account is locked after too many failed sign-ins.
    /// </summary>
    public class LoginLockedException : LoginException
    {
    }
}
