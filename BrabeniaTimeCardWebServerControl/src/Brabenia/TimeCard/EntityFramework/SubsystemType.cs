namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Where a booking was made (tblBOOKING.eSubSystem, see SubSystem), as the booking form names it.
    /// </summary>
    public enum SubsystemType
    {
        Web = 3,
        AppDirect = 6,
    }
}
