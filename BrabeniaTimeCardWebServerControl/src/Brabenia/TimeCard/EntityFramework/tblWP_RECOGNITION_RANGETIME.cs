using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A range of a recognition profile: from a time of the day on, bookings are recognised as the
    /// working profile (none: the standard profile).
    /// </summary>
    public partial class tblWP_RECOGNITION_RANGETIME
    {
        public int Id { get; set; }
        public int refWorkingProfileRecognition { get; set; }
        [Column("From")]
        public string FromText { get; set; }
        [NotMapped]
        public TimeSpan From { get => TimeColumn.Read(FromText); set => FromText = TimeColumn.Write(value); }
        public int? refWorkingProfile { get; set; }
        public virtual tblWORKING_PROFILE_RECOGNITION tblWORKING_PROFILE_RECOGNITION { get; set; }
        public virtual tblWORKING_PROFILE tblWORKING_PROFILE { get; set; }
    }
}
