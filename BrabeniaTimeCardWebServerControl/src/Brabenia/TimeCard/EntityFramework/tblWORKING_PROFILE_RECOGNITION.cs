/*
 * Maps a recognition profile row. Each of its ranges (tblWP_RECOGNITION_RANGETIME) starts at a
 * time of the day and names a working profile, and time-recording profiles reach it through the
 * link rows ltblTREC_PROFILE_WP_RECOGNITION.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A recognition profile: how bookings are recognised as working time.
    /// </summary>
    public partial class tblWORKING_PROFILE_RECOGNITION
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool UseFirstCO { get; set; }
        public virtual ICollection<ltblTREC_PROFILE_WP_RECOGNITION> ltblTREC_PROFILE_WP_RECOGNITION { get; set; } = new HashSet<ltblTREC_PROFILE_WP_RECOGNITION>();
        public virtual ICollection<tblWP_RECOGNITION_RANGETIME> tblWP_RECOGNITION_RANGETIME { get; set; } = new HashSet<tblWP_RECOGNITION_RANGETIME>();
    }
}
