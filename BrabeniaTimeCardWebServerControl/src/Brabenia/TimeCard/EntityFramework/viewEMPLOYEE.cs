using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The employees: persons with their employment (an SQLite view over tblPERSON and tblEMPLOYEE).
    /// </summary>
    public partial class viewEMPLOYEE
    {
        public int Id { get; set; }
        public int pID { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public DateTime RecordingBegin { get; set; }
        public DateTime DateOfEntry { get; set; }
        public DateTime? DateOfTermination { get; set; }
        public bool UseEmployeeLicense { get; set; }
        public bool UseEAULicense { get; set; }
    }
}
