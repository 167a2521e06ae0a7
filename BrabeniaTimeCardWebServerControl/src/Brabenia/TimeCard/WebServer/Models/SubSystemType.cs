namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Where a booking was made (tblBOOKING.eSubSystem, see EntityFramework.SubSystem), as the holiday bans name it.
    /// </summary>
    public enum SubSystemType
    {
        TimeCard = 1,
    }
}
