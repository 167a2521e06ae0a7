namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The calculation templates of the calculation schedule in force today of each time-recording
    /// profile (an SQLite view).
    /// </summary>
    public partial class viewSCHEDULE_CALCULATION
    {
        public int Id { get; set; }
        public int refTRecProfile { get; set; }
        public int refCalculation { get; set; }
    }
}
