using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A sick note reported on the illness page: a new illness of the person (IllnessId 0) or a
    /// change of an illness, its period (no dates: cancelled), whether its certificate may be asked
    /// of the insurer (eAUAllowed) and whether the doctor already issued one (eAUAvailable).
    /// </summary>
    public class AUSubmitView
    {
        public int IllnessId { get; set; }
        public int PersonId { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool? eAUAllowed { get; set; }
        public bool eAUAvailable { get; set; }
        public string Description { get; set; }
    }
}
