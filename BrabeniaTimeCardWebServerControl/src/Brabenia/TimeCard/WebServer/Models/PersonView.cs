using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person in a list or tree (ParentId: the department node above it).
    /// </summary>
    public class PersonView
    {
        public int Id { get; set; }
        public long PersonNo { get; set; }
        public string PersonNoString { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public int State { get; set; }
        public int Roles { get; set; }
        public bool IsEmployee { get; set; }
        public int ParentId { get; set; }
        public DateTime? TerminatedDate { get; set; }
        public int Sex { get; set; }
        public bool GKV { get; set; }
    }
}
