using System;
using System.Collections.Generic;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Helper
{
    /// <summary>
    /// The public holidays of Germany a new holiday profile is made from, on their dates in a year:
    /// fixed dates, the days counted from Easter Sunday, and the Day of Prayer and Repentance
    /// (the Wednesday before 23 November). Religion: 0 everywhere, 1 catholic, 2 protestant
    /// regions; Type 3 half a day, 5 a working day.
    /// </summary>
    public static class HolidayTemplates
    {
        private static readonly (string Name, int Month, int Day, int Religion, byte Type)[] Fixed =
        {
            ("Neujahr", 1, 1, 0, 1),
            ("Heilige Drei Könige", 1, 6, 1, 1),
            ("Tag der Arbeit", 5, 1, 0, 1),
            ("Mariä Himmelfahrt", 8, 15, 1, 1),
            ("Tag der Deutschen Einheit", 10, 3, 0, 1),
            ("Reformationstag", 10, 31, 2, 1),
            ("Allerheiligen", 11, 1, 1, 1),
            ("Heiligabend", 12, 24, 0, 3),
            ("1. Weihnachtstag", 12, 25, 0, 1),
            ("2. Weihnachtstag", 12, 26, 0, 1),
            ("Silvester", 12, 31, 0, 3),
        };

        private static readonly (string Name, int Offset, int Religion)[] FromEaster =
        {
            ("Karfreitag", -2, 0),
            ("Ostersonntag", 0, 0),
            ("Ostermontag", 1, 0),
            ("Christi Himmelfahrt", 39, 0),
            ("Pfingstsonntag", 49, 0),
            ("Pfingstmontag", 50, 0),
            ("Fronleichnam", 60, 1),
        };

        /// <summary>
        /// The holidays of the year, by date.
        /// </summary>
        public static List<HolidayTemplateView> ForYear(int year)
        {
            var holidays = new List<HolidayTemplateView>();
            foreach (var day in Fixed)
                holidays.Add(new HolidayTemplateView { Name = day.Name, Fix = true, Date = new DateTime(year, day.Month, day.Day), Religion = day.Religion, Type = day.Type });
            DateTime easter = HolidayController.GetEasterSunday(year);
            foreach (var day in FromEaster)
                holidays.Add(new HolidayTemplateView { Name = day.Name, Fix = false, Date = easter.AddDays(day.Offset), Religion = day.Religion, Type = 1 });
            DateTime repentance = new DateTime(year, 11, 22);
            while (repentance.DayOfWeek != DayOfWeek.Wednesday)
                repentance = repentance.AddDays(-1);
            holidays.Add(new HolidayTemplateView { Name = "Buß- und Bettag", Fix = false, Date = repentance, Religion = 2, Type = 1 });
            holidays.Sort((a, b) => a.Date.CompareTo(b.Date));
            return holidays;
        }
    }
}
