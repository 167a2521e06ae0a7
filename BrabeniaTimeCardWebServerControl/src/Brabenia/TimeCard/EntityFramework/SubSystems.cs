namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Where a booking was made (tblBOOKING.eSubSystem, see SubSystem), as the booking edit names it.
    /// </summary>
    public enum SubSystems
    {
        WebServer = 3,
    }
}
