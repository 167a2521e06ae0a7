/*
 * Moves one person's or group's profile settings to and from the pages as flat properties with no
 * logic of their own. Each of the six schedules comes as a current value, a Changed flag and a
 * start date, and the three supervisor levels repeat the same six fields, so checks on these
 * values belong to the code that fills or reads the view.
 */
using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The time-recording profile of a person or group as the pages show and change it: the schedules
    /// in force (working profile, recognition, calculation templates, leave, month start, holiday
    /// profile), the supervisors and the message profiles. Dates are "yyyy-MM-dd".
    /// </summary>
    public class TimeRecordingView
    {
        public int Id { get; set; }
        /// <summary>
        /// Id and name of the working profile in force; the Changed flag and the date below belong
        /// to it.
        /// </summary>
        public int WorkingProfileId { get; set; }
        public string WorkingProfileCurrent { get; set; }
        public bool WorkingProfileChanged { get; set; }
        public string DateOfWorkingProfile { get; set; }
        /// <summary>
        /// TargetHours is the value held, NewTargetHours the one a change asks for; floats allow
        /// fractional values such as 38.5.
        /// </summary>
        public float TargetHours { get; set; }
        public float NewTargetHours { get; set; }
        public int WorkingProfileRecognitionId { get; set; }
        public string WorkingProfileRecognitionName { get; set; }
        public bool WorkingProfileRecognitionChanged { get; set; }
        /// <summary>
        /// The only change date held as a DateTime rather than a yyyy-MM-dd string, so it is
        /// written and read differently from the other dates.
        /// </summary>
        public DateTime WorkingProfileRecognitionChangeDate { get; set; }
        /// <summary>
        /// Parallel arrays: a template's id and its name sit at the same index, so both must keep
        /// the same order and length.
        /// </summary>
        public int[] CalculationTemplateId { get; set; }
        public string[] CalculationTemplateCurrent { get; set; }
        public bool CalculationTemplateChanged { get; set; }
        public string DateOfCalculationTemplate { get; set; }
        public int HolidayType { get; set; }
        /// <summary>
        /// The …FirstYear pair holds the leave values for a first year apart from those of the
        /// later years.
        /// </summary>
        public int HolidayTypeFirstYear { get; set; }
        public float NumberHolidays { get; set; }
        public float NumberHolidaysFirstYear { get; set; }
        public int HolidayFirstAt { get; set; }
        public bool NumberHolidaysChanged { get; set; }
        public string DateOfHoliday { get; set; }
        public int FirstDayOfMonth { get; set; }
        public bool FirstDayOfMonthChanged { get; set; }
        public string DateFirstDayOfMonth { get; set; }
        public string HolidayProfile { get; set; }
        public int HolidayProfileId { get; set; }
        public bool HolidayProfileChanged { get; set; }
        public string DateOfHolidayProfile { get; set; }
        /// <summary>
        /// Start date of the profile as a whole, apart from the dates of the single schedules
        /// above.
        /// </summary>
        public string DateOfTRecProfile { get; set; }
        public bool HasOpenRequests { get; set; }
        /// <summary>
        /// Each supervisor level holds a Used flag, a Type, Department, Group and Person ids, and a
        /// Global flag; adding a level means adding all six.
        /// </summary>
        public bool Supervisor1Used { get; set; }
        public int Supervisor1Type { get; set; }
        public int Supervisor1Department { get; set; }
        public int Supervisor1Group { get; set; }
        public int Supervisor1Person { get; set; }
        public bool Supervisor1Global { get; set; }
        public bool Supervisor2Used { get; set; }
        public int Supervisor2Type { get; set; }
        public int Supervisor2Department { get; set; }
        public int Supervisor2Group { get; set; }
        public int Supervisor2Person { get; set; }
        public bool Supervisor2Global { get; set; }
        public bool Supervisor3Used { get; set; }
        public int Supervisor3Type { get; set; }
        public int Supervisor3Department { get; set; }
        public int Supervisor3Group { get; set; }
        public int Supervisor3Person { get; set; }
        public bool Supervisor3Global { get; set; }
        /// <summary>
        /// Nullable, so any of these eight message profiles can be left unset instead of being
        /// given a number.
        /// </summary>
        public int? MessageProfileIdAbsAppCreate { get; set; }
        public int? MessageProfileIdAbsAppCreateReminder { get; set; }
        public int? MessageProfileIdAbsAppApprove { get; set; }
        public int? MessageProfileIdAbsAppReject { get; set; }
        public int? MessageProfileIdInconsistent { get; set; }
        public int? MessageProfileIdAbsAppNextSupervisor { get; set; }
        public int? MessageProfileIdAbsAppNextSupervisorReminder { get; set; }
        public int? MessageProfileIdNotifications { get; set; }
    }
}
