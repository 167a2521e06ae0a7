namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// A user's login mode by the name the user signs in with: the user name, the domain name or
    /// the Entra name.
    /// </summary>
    public enum LoginType
    {
        NoLDAPUser = 1,
        LDAPUser = 2,
        DomainUser = 3,
        EntraUser = 4,
        No2FA = 5,
        With2FA = 6,
        EntraAdopt = 7,
        EntraRegister = 8,
    }
}
