namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a free field belongs to (tblFREE_FIELD.eType).
    /// </summary>
    public enum FreeFieldType
    {
        Person = 1,
        Group = 2,
        WorkingProfile = 3,
        Project = 4,
        Absence = 5,
        WorkOperation = 6,
        Calculation = 7,
        Surcharge = 8,
        system_general = 9,
    }
}
