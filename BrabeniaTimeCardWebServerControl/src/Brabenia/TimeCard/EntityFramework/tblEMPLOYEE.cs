using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The employment of a person: recording begin, entry and leaving, and the licences the person uses.
    /// </summary>
    public partial class tblEMPLOYEE
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime RecordingBegin { get; set; }
        public DateTime DateOfEntry { get; set; }
        public DateTime? DateOfTermination { get; set; }
        public bool UseEmployeeLicense { get; set; }
        public bool UseEAULicense { get; set; }
        public bool UseWageLicence { get; set; }
        public bool UseESCalendarLicense { get; set; }
        public bool UseESARLicense { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
    }
}
