namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// The context for the public part of the sign-in (users and second factors); in the original
    /// a login of its own.
    /// </summary>
    public class CtxTcPublic : ContextTIMECARD
    {
        static CtxTcPublic()
        {
            System.Data.Entity.Database.SetInitializer<CtxTcPublic>(null);
        }

        public CtxTcPublic(string connectionString, bool trace)
            : base(connectionString, trace)
        {
        }
    }
}
