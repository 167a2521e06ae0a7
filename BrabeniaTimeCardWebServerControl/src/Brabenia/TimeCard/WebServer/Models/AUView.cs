using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A certificate recorded by hand for an illness: its period, first or follow-up certificate,
    /// a remark, and whether the eAU request is to be withdrawn (CancelEAU).
    /// </summary>
    public class AUView
    {
        public int IllnessId { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool FollowUp { get; set; }
        public string Description { get; set; }
        public bool CancelEAU { get; set; }
    }
}
