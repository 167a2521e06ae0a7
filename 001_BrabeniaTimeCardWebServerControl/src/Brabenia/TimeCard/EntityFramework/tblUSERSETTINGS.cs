using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A setting of one person, by key (favourites, second-factor secrets, app options).
    /// </summary>
    public partial class tblUSERSETTINGS
    {
        /// <summary>
        /// Bookings from the app must carry the device's position.
        /// </summary>
        public const string USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING = "App.GpsRequired";

        public int Id { get; set; }
        public int refPerson { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? TimestampValue { get; set; }
    }
}
