namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Values of a person's data as the import of persons names them.
    /// </summary>
    public static class EntityEntry
    {
        /// <summary>
        /// tblPERSON.Sex; the import's 3 (none given) stores nothing.
        /// </summary>
        public enum Sex
        {
            DIVERSE = 0,
            MALE = 1,
            FEMALE = 2,
        }

        /// <summary>
        /// The unit of the leave entitlement (ltblSCHEDULE_LEAVE.eType).
        /// </summary>
        public enum LeaveType
        {
            TIME = (int)Models.LeaveType.Hours,
            DAYS = (int)Models.LeaveType.Days,
        }

        /// <summary>
        /// When the leave entitlement is granted (ltblSCHEDULE_LEAVE.eFirstAt): from the entry
        /// date, from the recording begin, or each year.
        /// </summary>
        public enum FirstAt
        {
            ENTRY_DAY = 1,
            START_RECORDING = 2,
            AV = 3,
        }
    }
}
