using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A report of an illness by the person refPerson: its first report, a change of its period, or
    /// its cancellation (no From or To).
    /// </summary>
    public partial class ltblILLNESS_MESSAGE
    {
        public int Id { get; set; }
        public int refIllness { get; set; }
        public int? refPerson { get; set; }
        public DateTime Created { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string Description { get; set; }
    }
}
