using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A project a person may book in a subsystem on a day (fctGetAllowedProjects).
    /// </summary>
    public partial class fctGetAllowedProjects_Result
    {
        public int? Id { get; set; }
        public int? Number { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }
        public bool? Active { get; set; }
        public bool? WorkingTimeDependent { get; set; }
        public DateTime? Enddate { get; set; }
    }
}
