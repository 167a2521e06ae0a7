namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The persons who are supervisors today (srefPerson): named as a supervisor level, or leading
    /// the department or group a level names; with the level's personal profile owner
    /// (trrefPerson), application group or time-recording profile (an SQLite view).
    /// </summary>
    public partial class viewCurrentSUPERVISORWithSubordinated
    {
        public int Id { get; set; }
        public int srefPerson { get; set; }
        public int? trrefPerson { get; set; }
        public int? refApplGroup { get; set; }
        public int? refTrecProfile { get; set; }
    }
}
