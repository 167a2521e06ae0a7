namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a free field belongs to (tblFREE_FIELD.eType).
    /// </summary>
    public enum FreeFieldType
    {
        Person = 1,
        Group = 2,
        Absence = 3,
        Project = 4,
        WorkOperation = 5,
        Calculation = 6,
        Surcharge = 7,
        WorkingProfile = 8,
        system_general = 9,
    }
}
