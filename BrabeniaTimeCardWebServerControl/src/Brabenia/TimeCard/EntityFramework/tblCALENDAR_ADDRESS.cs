namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A calendar address of a person or a group for the Exchange synchronisation.
    /// </summary>
    public partial class tblCALENDAR_ADDRESS
    {
        /// <summary>
        /// The kinds of calendar addresses of a person (eCalendarAddressType).
        /// </summary>
        public enum eType
        {
            eCalendarAddressType_ExchangeSyncCalendar_FullAccess_Emailaddress = 1,
            eCalendarAddressType_ExchangeSyncCalendar_AlternateAccess_Emailaddress = 2,
            eCalendarAddressType_ExchangeSyncCalendar_BookingFullAccess_Emailaddress = 4,
            eCalendarAddressType_ExchangeSyncCalendar_BookingAlternateAccess_Emailaddress = 5,
        }

        public int Id { get; set; }
        public int? refPerson { get; set; }
        public int? refGroup { get; set; }
        public string CalendarAddress { get; set; }
        public int? eCalendarAddressType { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblGROUP tblGROUP { get; set; }
    }
}
