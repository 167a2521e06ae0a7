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

        /// <summary>
        /// The person does not want pictures taken at bookings.
        /// </summary>
        public const string USER_DOES_NOT_USE_BOOKING_IMAGES = "Booking.NoImages";

        /// <summary>
        /// The days of illness after which the person must hand in a certificate.
        /// </summary>
        public const string USER_AU_PERIOD = "Illness.AUPeriod";

        /// <summary>
        /// The contact person agreed to receive important information, or general information.
        /// </summary>
        public const string USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION = "Consent.ImportantInformation";
        public const string USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION = "Consent.GeneralInformation";

        public int Id { get; set; }
        public int refPerson { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? TimestampValue { get; set; }
    }
}
