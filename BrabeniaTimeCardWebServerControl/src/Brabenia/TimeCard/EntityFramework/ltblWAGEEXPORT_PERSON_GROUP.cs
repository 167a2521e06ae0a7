namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person or group (one of the two per row) whose data a wage export profile exports.
    /// </summary>
    public partial class ltblWAGEEXPORT_PERSON_GROUP
    {
        public int Id { get; set; }
        public int refWageExportProfile { get; set; }
        public int? refPerson { get; set; }
        public int? refGroup { get; set; }
    }
}
