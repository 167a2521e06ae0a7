using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A work operation of a project a person may book in a subsystem at a time
    /// (fctGetAllowedWorkoperationsForSingleProject).
    /// </summary>
    public partial class fctGetAllowedWorkoperationsForSingleProject_Result
    {
        public int? Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
    }
}
