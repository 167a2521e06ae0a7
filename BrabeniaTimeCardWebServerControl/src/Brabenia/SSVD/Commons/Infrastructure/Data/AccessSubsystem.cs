namespace Brabenia.SSVD.Commons.Infrastructure.Data
{
    /// <summary>
    /// Where a booking is made: the subsystems projects and work operations are allowed for
    /// (lltblPROJECT_SUBSYSTEMS / lltblWORKOPERATION_SUBSYSTEMS.eSubSystem).
    /// </summary>
    public enum AccessSubsystem
    {
        Webclient = 3,
        App = 6,
        Terminal = 7,
    }
}
