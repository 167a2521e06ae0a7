namespace Brabenia.TimeCard.DbMgr
{
    /// <summary>
    /// How users sign in. The program-wide login mode is a setting (password, Windows domain or
    /// Entra ID); each user's own mode follows from it and from the user's names and second
    /// factor (see HomeController.GetUserLoginData).
    /// </summary>
    public static class LoginModes
    {
        // The setting of the program.
        public const int Password = 1;
        public const int NTAuthentication = 2;
        public const int MicrosoftEntraIdAuthentication = 3;

        // The modes of a user that check a password against the directory.
        public const int W2KLDAP_local = 3;
        public const int ADFSLDAP_local = 4;
        public const int W2KLDAP_domain = 5;
        public const int ADFSLDAP_domain = 6;

        // The modes of a user that end with the second factor.
        public const int lmTimeCard = 2;
        public const int lmLDAP = 4;
        public const int lmNTLM = 6;
        public const int lmOIDC = 8;
    }
}
