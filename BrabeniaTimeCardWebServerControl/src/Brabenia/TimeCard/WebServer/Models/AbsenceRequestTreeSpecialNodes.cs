namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The nodes of the department tree that stand for no department of the database.
    /// </summary>
    public enum AbsenceRequestTreeSpecialNodes
    {
        EntireCompany = -1,
        NoDepartment = -2,
        CurrentDepartment = -3,
    }
}
