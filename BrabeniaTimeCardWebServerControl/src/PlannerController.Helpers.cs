using System;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The data of the planner's month and year the parts of the planner share.
    /// </summary>
    public partial class PlannerController : TcDbController
    {
        /// <summary>
        /// The absence overview of the month of the date (this month without one) for the persons
        /// the user may see in the planner, as the grid asks for it.
        /// </summary>
        private ActionResult GetMonthData(DataSourceLoadOptions loadOptions, string date, string options, string absFilter, string personsFilter, int? isAlt, int? oldVersion)
        {
            var rows = GetAbsOvrPersonAll(date, options, absFilter, personsFilter, isAlt);
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(rows, loadOptions)), "application/json");
        }

        /// <summary>
        /// Fills the row of the month (beginning on month) of the person: each day's code and
        /// colour (not without calendar days) and the month's days of illness, leave, other
        /// absences, work and office as text, which are also handed back as numbers. Only granted
        /// absences count; requested ones show on their days unless onlyApproved. There is no home
        /// office here, so it counts none; lockedMonth changes nothing.
        /// </summary>
        private void GetOneMonth(PlanningMonthView view, int personId, DateTime month, bool onlyApproved, bool homeoffice, bool ohneKalenderTage, DateTime? lockedMonth,
            out float ill, out float holidays, out float absent, out float working, out float office, out float homeOffice)
        {
            DateTime first = new DateTime(month.Year, month.Month, 1);
            var days = timecardDB.GetPlannerDays(personId, first, first.AddMonths(1).AddDays(-1));
            if (onlyApproved)
                days.ForEach(t => t.Absences.RemoveAll(a => a.Requested));
            var sums = TIMECARDEntities.SumPlannerDays(days);
            ill = sums.Ill;
            holidays = sums.Holidays;
            absent = sums.Absent;
            working = sums.Working;
            office = sums.Office;
            homeOffice = 0;

            var person = timecardDB.tblPERSON.Find(personId);
            if (person != null)
            {
                view.PersonNo = string.IsNullOrEmpty(person.PersonalNoAlpha) ? person.PersonalNo?.ToString() : person.PersonalNoAlpha;
                view.Firstname = person.Firstname;
                view.Lastname = person.Surname;
            }
            view.ValidDays = days.Where(t => t.Employed).Select(t => t.Date).ToList();
            view.WorkingtimeProfile = days.Select(t => t.WorkingProfile).FirstOrDefault(t => t != null) ?? string.Empty;
            view.Ill = TIMECARDEntities.DaysText(ill);
            view.Holidays = TIMECARDEntities.DaysText(holidays);
            view.AbsentDays = TIMECARDEntities.DaysText(absent);
            view.WorkingDays = TIMECARDEntities.DaysText(working);
            view.OfficeDays = TIMECARDEntities.DaysText(office);
            view.HomeOfficeDays = homeoffice ? TIMECARDEntities.DaysText(homeOffice) : string.Empty;
            if (ohneKalenderTage)
                return;
            int publicHolidayColor = timecardDB.tblABSENCE.Where(t => t.eType == AbsenceApplication.AbsenceType.PHOLIDAY).Select(t => t.RGB).FirstOrDefault();
            foreach (var day in days)
            {
                typeof(PlanningMonthView).GetProperty("D" + day.Date.Day).SetValue(view, timecardDB.DayCode(day));
                typeof(PlanningMonthView).GetProperty("Color" + day.Date.Day).SetValue(view, TIMECARDEntities.DayColor(day, publicHolidayColor));
            }
        }

        /// <summary>
        /// The absences the overview may be filtered by, as a JSON list of their numbers and names.
        /// </summary>
        private string GetAbsencesForFilterInternal()
        {
            var absences = timecardDB.tblABSENCE.OrderBy(t => t.OrderNo).ThenBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToList();
            return JsonConvert.SerializeObject(absences);
        }
    }
}
