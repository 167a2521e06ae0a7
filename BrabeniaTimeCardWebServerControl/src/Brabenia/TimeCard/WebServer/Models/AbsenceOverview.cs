/*
 * Holds one row of the absence overview as plain settable properties: the person, thirty-one fixed
 * day cells and the row's sums. No logic links the parts, so whatever builds the row has to fill
 * each one.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of the absence overview: a person in a department (or a month of one person's year),
    /// its days and the sums of its absences.
    /// </summary>
    public class AbsenceOverview
    {
        public int Id { get; set; }
        /// <summary>
        /// PersonData, every DayN cell and AbsSumData are reference properties with no initializer,
        /// so each stays null until it is assigned.
        /// </summary>
        public AbsenceOverviewPerson PersonData { get; set; }
        /// <summary>
        /// Days are thirty-one separate properties, Day1 to Day31, rather than a list. Code that
        /// walks a month reaches a cell by its number in the property name, not by an index.
        /// </summary>
        public AbsenceOverviewDayData Day1 { get; set; }
        public AbsenceOverviewDayData Day2 { get; set; }
        public AbsenceOverviewDayData Day3 { get; set; }
        public AbsenceOverviewDayData Day4 { get; set; }
        public AbsenceOverviewDayData Day5 { get; set; }
        public AbsenceOverviewDayData Day6 { get; set; }
        public AbsenceOverviewDayData Day7 { get; set; }
        public AbsenceOverviewDayData Day8 { get; set; }
        public AbsenceOverviewDayData Day9 { get; set; }
        public AbsenceOverviewDayData Day10 { get; set; }
        public AbsenceOverviewDayData Day11 { get; set; }
        public AbsenceOverviewDayData Day12 { get; set; }
        public AbsenceOverviewDayData Day13 { get; set; }
        public AbsenceOverviewDayData Day14 { get; set; }
        public AbsenceOverviewDayData Day15 { get; set; }
        public AbsenceOverviewDayData Day16 { get; set; }
        public AbsenceOverviewDayData Day17 { get; set; }
        public AbsenceOverviewDayData Day18 { get; set; }
        public AbsenceOverviewDayData Day19 { get; set; }
        public AbsenceOverviewDayData Day20 { get; set; }
        public AbsenceOverviewDayData Day21 { get; set; }
        public AbsenceOverviewDayData Day22 { get; set; }
        public AbsenceOverviewDayData Day23 { get; set; }
        public AbsenceOverviewDayData Day24 { get; set; }
        public AbsenceOverviewDayData Day25 { get; set; }
        public AbsenceOverviewDayData Day26 { get; set; }
        public AbsenceOverviewDayData Day27 { get; set; }
        public AbsenceOverviewDayData Day28 { get; set; }
        public AbsenceOverviewDayData Day29 { get; set; }
        public AbsenceOverviewDayData Day30 { get; set; }
        /// <summary>
        /// Day29 to Day31 exist on every row whatever the month's length. Nothing here sets or
        /// clears them for shorter months.
        /// </summary>
        public AbsenceOverviewDayData Day31 { get; set; }
        public AbsenceOverviewAbsSum AbsSumData { get; set; }
    }
}
