using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The recognition profile a time-recording profile has for a period.
    /// </summary>
    public partial class ltblTREC_PROFILE_WP_RECOGNITION
    {
        public int Id { get; set; }
        public int refTRecProfile { get; set; }
        public int refWorkingProfileRecognition { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public virtual tblWORKING_PROFILE_RECOGNITION tblWORKING_PROFILE_RECOGNITION { get; set; }
    }
}
