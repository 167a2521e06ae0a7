/*
 * Holds one workbook person as the import preview shows and edits it. Besides the row bookkeeping
 * in Id, Selected, State, Changes and ActiveColumns, there is a property for each import column,
 * mostly named after its ImportExcel.Column member. Dates and numbers are nullable, so an empty
 * value stays distinct from zero. The bool fields, Sex and the strings fall back to false, 0 or
 * null.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of the import preview: a person of the workbook. State 1 a new person, 2 one that
    /// exists (Id set when the user may see it); Changes names the fields the page changed (none:
    /// all), ActiveColumns the fields the workbook holds.
    /// </summary>
    public class ImportView
    {
        /// <summary>
        /// Left unset, it stays 0, the int default.
        /// </summary>
        public int Id { get; set; }
        public bool Selected { get; set; }
        public int State { get; set; }
        public DateTime? ValidFrom { get; set; }
        public string PersonalNo { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        /// <summary>
        /// Unlike Birthday and the other optional values, Sex is not nullable, so a sex that is not
        /// given reads as 0.
        /// </summary>
        public int Sex { get; set; }
        public string Title { get; set; }
        public string Birthname { get; set; }
        public string NamePrefix { get; set; }
        public DateTime? Birthday { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public string Groups { get; set; }
        public string AccessKey { get; set; }
        /// <summary>
        /// The licence and option flags are plain bools, so a column the workbook lacks reads as
        /// false, just like an explicit no. ActiveColumns is what tells the two apart.
        /// </summary>
        public bool HasLicenseEmployee { get; set; }
        public bool HasLicenseAU { get; set; }
        public bool HasLicenseExchSyncCal { get; set; }
        public bool HasLicenseExchSyncAuto { get; set; }
        public bool HasLicenseAccessControl { get; set; }
        public bool TimecardUser { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string UserProfile { get; set; }
        public string UserProfileElevated { get; set; }
        public string WorkingtimeProfile { get; set; }
        /// <summary>
        /// Floats allow fractional values, such as 7.5 target hours or 12.5 holidays. Null means
        /// that no value is set.
        /// </summary>
        public float? MonthlyTargetHours { get; set; }
        public int? LeaveType { get; set; }
        public float? NumberOfHolidays { get; set; }
        public int? FirstAt { get; set; }
        public string CalculationTemplates { get; set; }
        public string HolidayProfile { get; set; }
        public int? FirstDayOfMonth { get; set; }
        public DateTime? DateOfEntry { get; set; }
        public DateTime? RecordingBegin { get; set; }
        public DateTime? DateOfTermination { get; set; }
        /// <summary>
        /// The carry-overs are numbers here, while ImportPersonView carries them as text.
        /// </summary>
        public float? CarryOverFlexitime { get; set; }
        public float? CarryOverHolidays { get; set; }
        public bool GPSRequired { get; set; }
        public bool NoBookingImage { get; set; }
        public string ProfileRecognition { get; set; }
        public string ApplicationGroup { get; set; }
        public string ESCalEmailAddressesFull { get; set; }
        public string ESCalEmailAddressesFullMarked { get; set; }
        public string ESCalCalendarAddressesFull { get; set; }
        public string ESCalEmailAddressesAlt { get; set; }
        public string ESCalEmailAddressesAltMarked { get; set; }
        public string ESCalCalendarAddressesAlt { get; set; }
        public string ESCalBookingEmailAddressesFull { get; set; }
        public string ESCalBookingCalendarAddressesFull { get; set; }
        public string ESCalBookingEmailAddressesAlt { get; set; }
        public string ESCalBookingCalendarAddressesAlt { get; set; }
        public string ESAutoEmailAddress { get; set; }
        public bool ExchSyncEvents { get; set; }
        public List<string> Changes { get; set; }
        public Dictionary<string, bool> ActiveColumns { get; set; }
    }
}
