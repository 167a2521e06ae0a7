namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The kinds of licence (tblLICENSE.NameType).
    /// </summary>
    public enum eLicenceType
    {
        Timerecording,
        TerminalApp,
        Lohn,
        eAU,
        FreeTestLicence,
    }
}
