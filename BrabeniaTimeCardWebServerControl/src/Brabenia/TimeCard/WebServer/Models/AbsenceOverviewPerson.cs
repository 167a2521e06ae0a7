using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The person of a row of the absence overview, with the department the row shows and how long
    /// the person belongs to it.
    /// </summary>
    public class AbsenceOverviewPerson
    {
        public int Id { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Fullname { get; set; }
        public string PersonalNo { get; set; }
        public DateTime erfBeginn { get; set; }
        public DateTime terminDate { get; set; }
        public string departmentName { get; set; }
        public DateTime depStart { get; set; }
        public DateTime depEnd { get; set; }
    }
}
