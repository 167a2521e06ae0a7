namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Where a booking was made (tblBOOKING.eSubSystem, see SubSystem), as the correction
    /// applications name it: by hand in the browser, or by the program itself.
    /// </summary>
    public enum BookingSubsystem
    {
        SYSTEM = SubSystem.TimeCard,
        MANUAL = SubSystem.WWW,
    }
}
