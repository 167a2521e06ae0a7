using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person handed over by other software: personal data, department, card, employment,
    /// carry-overs (hours and days, as text), profiles and login.
    /// </summary>
    public class ImportPersonView
    {
        public long? PersonNo { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public int? Sex { get; set; }
        public string Title { get; set; }
        public string Birthname { get; set; }
        public string NamePrefix { get; set; }
        public DateTime? Birthday { get; set; }
        public string Department { get; set; }
        public string AccessKey { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? RecordingBegin { get; set; }
        public string FlexitimeCarryover { get; set; }
        public string HolidayCarryover { get; set; }
        public int? Holidays { get; set; }
        public string TimeRecordingProfile { get; set; }
        public string HolidayProfile { get; set; }
        public string LoginName { get; set; }
    }
}
