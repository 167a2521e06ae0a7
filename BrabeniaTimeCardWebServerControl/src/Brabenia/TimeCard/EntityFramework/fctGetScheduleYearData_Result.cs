/*
 * Holds one result row with no logic of its own: every member is an auto-property, the counts and
 * the month arrive as text, and the day cells are 31 separate numbered properties rather than an
 * array. Code that walks the days must therefore address D1 to D31 and COLOR1 to COLOR31 by name.
 */
namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A month of a person's year (month_ "1" to "12"): the person, department and working
    /// profile, the days of leave, illness, work, other absence, office and home office, and for
    /// each day of the month what it holds (Dn: the absence's short name) and its colour (COLORn).
    /// </summary>
    public partial class fctGetScheduleYearData_Result
    {
        /// <summary>
        /// Sorting rows by month_ as a string puts "10" to "12" before "2", so parse it to order
        /// months.
        /// </summary>
        public string month_ { get; set; }
        /// <summary>
        /// PersonNo is nullable, so code that keys rows by person number must handle null.
        /// </summary>
        public long? PersonNo { get; set; }
        public string PersonNoString { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Department { get; set; }
        public string wtProfile { get; set; }
        /// <summary>
        /// A test written as == true treats a null value as not a header.
        /// </summary>
        public bool? isDepartmentGroupHeader { get; set; }
        /// <summary>
        /// The six day counts are strings, so summing or comparing them needs parsing, with null or
        /// empty values handled first.
        /// </summary>
        public string Holidays { get; set; }
        public string Ill { get; set; }
        public string WorkingDays { get; set; }
        public string AbsentDays { get; set; }
        public string OfficeDays { get; set; }
        public string HomeOfficeDays { get; set; }
        /// <summary>
        /// D1 to D31 cover a 31-day month; in shorter months the highest-numbered cells lie past
        /// the month's last day.
        /// </summary>
        public string D1 { get; set; }
        public string D2 { get; set; }
        public string D3 { get; set; }
        public string D4 { get; set; }
        public string D5 { get; set; }
        public string D6 { get; set; }
        public string D7 { get; set; }
        public string D8 { get; set; }
        public string D9 { get; set; }
        public string D10 { get; set; }
        public string D11 { get; set; }
        public string D12 { get; set; }
        public string D13 { get; set; }
        public string D14 { get; set; }
        public string D15 { get; set; }
        public string D16 { get; set; }
        public string D17 { get; set; }
        public string D18 { get; set; }
        public string D19 { get; set; }
        public string D20 { get; set; }
        public string D21 { get; set; }
        public string D22 { get; set; }
        public string D23 { get; set; }
        public string D24 { get; set; }
        public string D25 { get; set; }
        public string D26 { get; set; }
        public string D27 { get; set; }
        public string D28 { get; set; }
        public string D29 { get; set; }
        public string D30 { get; set; }
        public string D31 { get; set; }
        /// <summary>
        /// COLORn pairs with Dn of the same number, so reading a day's text and colour must use one
        /// index for both.
        /// </summary>
        public string COLOR1 { get; set; }
        public string COLOR2 { get; set; }
        public string COLOR3 { get; set; }
        public string COLOR4 { get; set; }
        public string COLOR5 { get; set; }
        public string COLOR6 { get; set; }
        public string COLOR7 { get; set; }
        public string COLOR8 { get; set; }
        public string COLOR9 { get; set; }
        public string COLOR10 { get; set; }
        public string COLOR11 { get; set; }
        public string COLOR12 { get; set; }
        public string COLOR13 { get; set; }
        public string COLOR14 { get; set; }
        public string COLOR15 { get; set; }
        public string COLOR16 { get; set; }
        public string COLOR17 { get; set; }
        public string COLOR18 { get; set; }
        public string COLOR19 { get; set; }
        public string COLOR20 { get; set; }
        public string COLOR21 { get; set; }
        public string COLOR22 { get; set; }
        public string COLOR23 { get; set; }
        public string COLOR24 { get; set; }
        public string COLOR25 { get; set; }
        public string COLOR26 { get; set; }
        public string COLOR27 { get; set; }
        public string COLOR28 { get; set; }
        public string COLOR29 { get; set; }
        public string COLOR30 { get; set; }
        public string COLOR31 { get; set; }
    }
}
