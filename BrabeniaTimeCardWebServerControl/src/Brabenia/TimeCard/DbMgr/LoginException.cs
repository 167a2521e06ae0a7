using System;

namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// A sign-in was refused.
    /// </summary>
    public class LoginException : Exception
    {
        public LoginException() : base("Die Anmeldung wurde abgewiesen.")
        {
        }
    }
}
