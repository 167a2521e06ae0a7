using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person whose calculation a change of a profile, rule or template affects: the period in
    /// which the person's schedules use it (EndDate 9999-12-31 while it is open) and the person's
    /// department at its start (uspAffectedPersons…Change).
    /// </summary>
    public class uspAffectedPersonsChange_Result
    {
        public int? Id { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string Department { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
