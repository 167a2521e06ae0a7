namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// How a working profile sets the target time (tblWORKING_PROFILE.eTargetType).
    /// </summary>
    public static class TargetType
    {
        public const int Daily = 1;
        public const int Monthly = 2;
        // The target of a day from its bookings, as a profile without another has it.
        public const int BOOKINGTIMES = Daily;
    }
}
