namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An e-mail address of a person or a group; eMailAddressType tells what it is for, Default
    /// marks the address notifications go to.
    /// </summary>
    public partial class tblEMAIL
    {
        /// <summary>
        /// The kinds of e-mail addresses of a person (eMailAddressType).
        /// </summary>
        public enum eType
        {
            eeMailAddressType_personal = 1,
            eeMailAddressType_ExchangeSyncCalendarFullAccessEmail = 2,
            eeMailAddressType_ExchangeSyncCalendarFullAccessEmailMarked = 3,
            eeMailAddressType_ExchangeSyncCalendarAlternateEmail = 4,
            eeMailAddressType_ExchangeSyncCalendarAlternateEmailMarked = 5,
            eeMailAddressType_ExchangeSyncAutoReplyEmail = 7,
            eeMailAddressType_ExchangeSyncCalendarBookingFullAccessEmail = 8,
            eeMailAddressType_ExchangeSyncCalendarBookingAlternateEmail = 9,
        }

        public int Id { get; set; }
        public int? refPerson { get; set; }
        public int? refGroup { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int? eMailAddressType { get; set; }
        public bool Default { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblGROUP tblGROUP { get; set; }
    }
}
