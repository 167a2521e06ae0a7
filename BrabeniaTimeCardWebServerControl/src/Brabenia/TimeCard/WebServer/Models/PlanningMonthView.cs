/*
 * Describes one row of the yearly planner grid: a person's month, the totals row, or a department
 * header row when IsDeparmentGroupHeader is set. The day cells are 31 numbered properties, D1 to
 * D31, with matching Color1 to Color31, so a day's value and its colour share the number of that
 * day of the month. The day counts are carried as strings.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A month of a person's year in the planner (Id: the month, 0 the totals): the person, the
    /// days of leave, illness, work, other absences, office and home office, and each day of the
    /// month (Dn: the short name of its absence, Colorn: its colour).
    /// </summary>
    public class PlanningMonthView
    {
        /// <summary>
        /// Numeric key of the row, with Month beside it as text.
        /// </summary>
        public int Id { get; set; }
        public string Month { get; set; }
        public string PersonNo { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Department { get; set; }
        public string WorkingtimeProfile { get; set; }
        /// <summary>
        /// The name misspells Department. Keep it as written, since the property name is what binds
        /// to it.
        /// </summary>
        public bool IsDeparmentGroupHeader { get; set; }
        /// <summary>
        /// The days of the month that are valid for this row, as full dates. Months shorter than 31
        /// days have no day for the top properties; February of a non-leap year leaves D29 to D31
        /// with no day.
        /// </summary>
        public List<DateTime> ValidDays { get; set; }
        /// <summary>
        /// Holidays through HomeOfficeDays are strings rather than numbers, so they cannot be
        /// summed without parsing them first.
        /// </summary>
        public string Holidays { get; set; }
        public string Ill { get; set; }
        public string WorkingDays { get; set; }
        public string AbsentDays { get; set; }
        public string OfficeDays { get; set; }
        public string HomeOfficeDays { get; set; }
        /// <summary>
        /// Dn belongs to day n of the month: D1 is the 1st and D15 the 15th. Its colour sits in the
        /// property with the same number, so day 15 uses Color15.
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
        /// Colours are strings. This type does not prevent a colour without a matching Dn value, or
        /// the reverse.
        /// </summary>
        public string Color1 { get; set; }
        public string Color2 { get; set; }
        public string Color3 { get; set; }
        public string Color4 { get; set; }
        public string Color5 { get; set; }
        public string Color6 { get; set; }
        public string Color7 { get; set; }
        public string Color8 { get; set; }
        public string Color9 { get; set; }
        public string Color10 { get; set; }
        public string Color11 { get; set; }
        public string Color12 { get; set; }
        public string Color13 { get; set; }
        public string Color14 { get; set; }
        public string Color15 { get; set; }
        public string Color16 { get; set; }
        public string Color17 { get; set; }
        public string Color18 { get; set; }
        public string Color19 { get; set; }
        public string Color20 { get; set; }
        public string Color21 { get; set; }
        public string Color22 { get; set; }
        public string Color23 { get; set; }
        public string Color24 { get; set; }
        public string Color25 { get; set; }
        public string Color26 { get; set; }
        public string Color27 { get; set; }
        public string Color28 { get; set; }
        public string Color29 { get; set; }
        public string Color30 { get; set; }
        public string Color31 { get; set; }
    }
}
