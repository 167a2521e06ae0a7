namespace ExtDataEntryTable
{
    /// <summary>
    /// The absence a calculation account counts (ltblCALC_EXT_ABSENCE).
    /// </summary>
    public class ExtAbsenceEntry
    {
        /// <summary>
        /// The unit the account is kept in (ltblCALC_EXT_ABSENCE.eOutputFormat).
        /// </summary>
        public enum EOutputFormat
        {
            Hours = 1,
            Day = 2,
        }
    }
}
