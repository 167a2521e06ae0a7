#region

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

#endregion

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    ///     Der Controller, der für die Pflege der Feiertage zuständig ist.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class HolidayController : TcDbController
    {
        /// <summary>
        ///     Liefert die Feiertage als JSON und im Format für ein DataSource-Objekt für DevExtreme zurück.
        /// </summary>
        /// <param name="loadOptions" type="DataSourceLoadOptions" />
        /// <response code="200">
        ///     Im Body werden die Feiertage als JSON zurückgegeben. Der Inhalt ist für die Verwendung
        ///     eines <code>DevExtreme DataSource-Objektes</code> vorbereitet.
        /// </response>
        [TcUserAuthorizationFilter(Function = Function.FeiertagsProfil, Operations = Operation.View, Order = 0)]
        public ActionResult GetHolidays(DataSourceLoadOptions loadOptions, int holidayProfileId, int year, bool onlyholidays)
        {
            var holidays = new List<HolidayDetailsView>();
            var holidayProfile = timecardDB.tblHOLIDAY_PROFILE.AsNoTracking().Where(t => t.Id == holidayProfileId).FirstOrDefault();
            if (holidayProfile != null)
            {
                // Only holidays whose date lies in the requested year are listed. The date order
                // here may be overridden by sorting in loadOptions.
                foreach (var holiday in holidayProfile.tblHOLIDAY.Where(s => s.CalendarDate.Year == year).OrderBy(s => s.CalendarDate))
                {
                    var holidayDetailsView = new HolidayDetailsView
                    {
                        Id = holiday.Id,
                        Name = holiday.Name,
                        Date = holiday.CalendarDate
                    };

                    // eType 5 is a working day regardless of Percent. It is dropped entirely when
                    // only holidays are requested.
                    if (holiday.eType == 5)
                    {
                        if (onlyholidays)
                        {
                            continue;
                        }
                        holidayDetailsView.Status = "Arbeitstag";
                    }
                    else if (holiday.Percent == 100)
                    {
                        holidayDetailsView.Status = "Arbeitsfrei";
                    }
                    else if (holiday.Percent == 50)
                    {
                        holidayDetailsView.Status = "1/2 Arbeitstag";
                    }
                    else
                    {
                        // Any percentage other than 0, 50 or 100 is shown with its number, for
                        // example "Feiertag (25%)".
                        holidayDetailsView.Status = $"Feiertag ({holiday.Percent}%)";
                    }

                    holidays.Add(holidayDetailsView);
                }
            }

            // An unknown profile yields an empty list. It still goes through DataSourceLoader so
            // that the client receives the expected format.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(holidays, loadOptions)), "application/json");
        }

        /// <summary>
        ///     Liefert Detail-Informationen des ausgewählten Feiertags als JSON zurück.
        /// </summary>
        /// <param name="Id">Die Id des gewünschten Feiertags.</param>
        /// <response code="200">
        ///     Im Body werden die Informationen zum ausgewählten Feiertag als
        ///     JSON zurückgeliefert.
        /// </response>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FeiertagsProfil, Operations = Operation.View, Order = 0)]
        public ActionResult GetDetails(int Id)
        {
            var holidayDetailsView = new HolidayDetailsView();
            var holiday = timecardDB.tblHOLIDAY.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
            if (holiday != null)
            {
                holidayDetailsView.Id = Id;
                holidayDetailsView.Name = holiday.Name;
                holidayDetailsView.Date = holiday.CalendarDate;
                // Working days are reported as 0 percent, the same value ChangeHoliday and
                // AddHoliday map back to eType 5.
                if (holiday.eType == 5)
                {
                    holidayDetailsView.Percent = 0;
                }
                else
                {
                    holidayDetailsView.Percent = holiday.Percent;
                }
            }

            // An unknown Id returns a view with default values rather than an error code.
            return Content(JsonConvert.SerializeObject(holidayDetailsView), "application/json");
        }

        /// <summary>
        /// Ändert einen Feiertag.
        /// </summary>
        /// <param name="Id">Die Id des zu ändernden Feiertages.</param>
        /// <param name="name">Der Name des Feiertages.</param>
        /// <param name="calendarDate">Das Datum des Feiertages.</param>
        /// <param name="changeAllYears">Legt fest, ob der Feiertag in allen Jahren geändert werden soll.</param>
        /// <param name="percent">Die Höhe des Feiertags in Prozent.</param>
        /// <response code="200">
        ///     Im Body wird das Ergebnis als JSON zurückgegeben. Der Inhalt ist ein Objekt vom Typ
        ///     <see cref="ErrorResultView" />.<br />
        ///     <table class="paramtable paramtable-full">
        ///         <tbody>
        ///             <tr>
        ///                 <td class="paramtable-name">
        ///                     <code>Code</code>
        ///                 </td>
        ///                 <td class="paramtable-description">
        ///                     Der Wert des Codes. Es bedeuten:
        ///                     <ul>
        ///                         <li><code>0</code> Die Aktion wurde erfolgreich abgearbeitet.</li>
        ///                         <li><code>1</code> Der zu ändernde Feiertag existiert nicht mehr.</li>
        ///                         <li><code>2</code> Die Bezeichnung des Feiertags fehlt.</li>
        ///                         <li><code>100</code> Fehler im Code.</li>
        ///                     </ul>
        ///                 </td>
        ///             </tr>
        ///             <tr>
        ///                 <td class="paramtable-name">
        ///                     <code>Text</code>
        ///                 </td>
        ///                 <td class="paramtable-description">Enthält eine optionale Textnachricht.</td>
        ///             </tr>
        ///         </tbody>
        ///     </table>
        /// </response>
        [TcUserAuthorizationFilter(Function = Function.FeiertagsProfil, Operations = Operation.Modify, Order = 0)]
        public ActionResult ChangeHoliday(int Id, string name, string calendarDate, bool changeAllYears, int percent)
        {
            var result = new ErrorResultView { Code = 0, Text = "Der Feiertag wurde geändert" };

            var holiday = timecardDB.tblHOLIDAY.Find(Id);
            if (holiday == null)
            {
                result.Code = 1;
                result.Text = "Der zu ändernde Feiertag existiert nicht mehr.";
                // The existence check runs before the name check, so a missing holiday reports
                // code 1 even when the name is also empty.
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (string.IsNullOrEmpty(name))
            {
                result.Code = 2;
                result.Text = "Die Bezeichnung des Feiertags fehlt.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // An unparsable calendarDate throws here, before any record is changed.
            var holidayDate = DateTime.Parse(calendarDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
            if (changeAllYears)
            {
                // Records belong together when they share the profile and the current name. The
                // list is read before any rename, so the old name still matches all of them.
                foreach (var dbHoliday in timecardDB.tblHOLIDAY.Where(t => t.refHolidayProfile == holiday.refHolidayProfile && t.Name == holiday.Name).ToList())
                {
                    dbHoliday.Name = name;
                    // Fixed holidays take the new month and day in every year, each keeping its
                    // own year. Easter-based holidays fall on a different date each year, so only
                    // the selected record is moved.
                    if (holiday.Fix || dbHoliday.Id == Id)
                    {
                        // The year comes from the stored record, not from calendarDate, even for
                        // the selected holiday. Choosing February 29 throws for a record whose
                        // year is not a leap year.
                        dbHoliday.CalendarDate = new DateTime(dbHoliday.CalendarDate.Year, holidayDate.Month, holidayDate.Day);
                    }
                    // Percent 0 marks a working day (eType 5), any other value a holiday. The cast
                    // stores the value as a byte, so percent should stay within 0 to 255.
                    dbHoliday.eType = (percent > 0) ? (byte)1 : (byte)5;
                    dbHoliday.Percent = (byte)percent;
                }
            }
            else
            {
                holiday.Name = name;
                holiday.CalendarDate = DateTime.Parse(calendarDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
                holiday.eType = (percent > 0) ? (byte)1 : (byte)5;
                holiday.Percent = (byte)percent;
            }

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Ändern des Feiertags", true);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Fügt einen neuen Feiertag hinzu.
        /// </summary>
        /// <param name="Id">Die Id des Feiertagsprofils.</param>
        /// <param name="name">Der Name des Feiertags.</param>
        /// <param name="calendarDate">Das Datum des Feiertags.</param>
        /// <param name="isEaster">Flag ob der Feiertag vom Ostersonntag abgeleitet ist.</param>
        /// <param name="nextSunday">Flag, ob bei einem nicht auf einen Sonntag fallenden Feiertag der nächste Sonntag als Feiertag eingetragen wird.</param>
        /// <param name="offset">Der Versatz in Tage von dem aus die Berechnung des Feiertags stattfindet.</param>
        /// <param name="repeat">Gibt an, ob der Feiertag über die nächsten 20 Jahre eingefügt werden soll.</param>
        /// <param name="percent">Die Höhe des Feiertags in Prozent.</param>
        /// <response code="200">
        ///     Im Body wird das Ergebnis als JSON zurückgegeben. Der Inhalt ist ein Objekt vom Typ
        ///     <see cref="ErrorResultView" />.<br />
        ///     <table class="paramtable paramtable-full">
        ///         <tbody>
        ///             <tr>
        ///                 <td class="paramtable-name">
        ///                     <code>Code</code>
        ///                 </td>
        ///                 <td class="paramtable-description">
        ///                     Der Wert des Codes. Es bedeuten:
        ///                     <ul>
        ///                         <li><code>0</code> Die Aktion wurde erfolgreich abgearbeitet.</li>
        ///                         <li><code>11</code> Das Feiertagsprofil existiert nicht mehr.</li>
        ///                         <li><code>100</code> Fehler im Code.</li>
        ///                     </ul>
        ///                 </td>
        ///             </tr>
        ///             <tr>
        ///                 <td class="paramtable-name">
        ///                     <code>Text</code>
        ///                 </td>
        ///                 <td class="paramtable-description">Enthält eine optionale Textnachricht.</td>
        ///             </tr>
        ///         </tbody>
        ///     </table>
        /// </response>
        [TcUserAuthorizationFilter(Function = Function.FeiertagsProfil, Operations = Operation.Create, Order = 0)]
        public ActionResult AddHoliday(int Id, string name, string calendarDate, bool isEaster, bool nextSunday, int offset, bool repeat, int percent)
        {
            var result = new ErrorResultView { Code = 0, Text = "Der neue Feiertag wurde hinzugefügt." };

            var holidayProfile = timecardDB.tblHOLIDAY_PROFILE.Find(Id);
            if (holidayProfile == null)
            {
                result.Code = 11;
                result.Text = "Das Feiertagsprofil existiert nicht mehr.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            var holidayDate = DateTime.Parse(calendarDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
            // With repeat, one record is created per year for 20 consecutive years, starting at
            // the year of calendarDate.
            var repeations = repeat ? 20 : 1;
            for (var year = 0; year < repeations; year++)
            {
                // Starts with the given year (year 0). AddYears turns February 29 into February 28
                // in years that are not leap years.
                var newDate = holidayDate.AddYears(year);

                if (isEaster)
                {
                    // With isEaster only the year of calendarDate is used, and month and day are
                    // ignored. Derived holidays come from the offset: Easter 2024 plus offset 1 is
                    // April 1, 2024.
                    newDate = GetEasterSunday(newDate.Year);
                }

                if (nextSunday)
                {
                    switch (newDate.DayOfWeek)
                    {
                        case DayOfWeek.Sunday:
                            // A Sunday also moves on a full week, so the result always lies
                            // strictly after the given date.
                            newDate = newDate.AddDays(7);
                            break;
                        case DayOfWeek.Monday:
                            newDate = newDate.AddDays(6);
                            break;
                        case DayOfWeek.Tuesday:
                            newDate = newDate.AddDays(5);
                            break;
                        case DayOfWeek.Wednesday:
                            newDate = newDate.AddDays(4);
                            break;
                        case DayOfWeek.Thursday:
                            newDate = newDate.AddDays(3);
                            break;
                        case DayOfWeek.Friday:
                            newDate = newDate.AddDays(2);
                            break;
                        case DayOfWeek.Saturday:
                            newDate = newDate.AddDays(1);
                            break;
                    }
                }

                // The offset is applied after the Easter and Sunday shifts and counts from the
                // shifted date.
                newDate = newDate.AddDays(offset);

                // Fix is false only for Easter-based holidays. ChangeHoliday uses this flag to
                // decide whether a date change applies to all years.
                var holiday = new tblHOLIDAY
                {
                    Name = name,
                    eType = (percent > 0) ? (byte)1 : (byte)5,
                    eDenominationType = 0,
                    Fix = !isEaster,
                    Confirmed = true,
                    CalendarDate = newDate,
                    Percent = (byte)percent
                };

                holidayProfile.tblHOLIDAY.Add(holiday);
            }

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen des Feiertags", true);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        ///     Löscht den Feiertag.
        /// </summary>
        /// <param name="Id">ID des zu löschenden Feiertages.</param>
        /// <param name="changeAllYears">Flag ob die Löschung über alle Jahre geht.</param>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FeiertagsProfil, Operations = Operation.Delete, Order = 0)]
        public ActionResult Delete(int Id, bool changeAllYears)
        {
            var result = new ErrorResultView { Code = 0, Text = "Der ausgewählte Feiertag wurde gelöscht." };

            var holiday = timecardDB.tblHOLIDAY.Find(Id);
            if (holiday == null)
            {
                result.Code = 10;
                result.Text = "Zu löschender Feiertag existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            else if (holiday.ltblDAILY_SURCHARGES.Any())
            {
                result.Code = 11;
                result.Text = "Zu löschender Feiertag wird bereits bei einem Zeitzuschlag verwendet und kann daher nicht mehr gelöscht werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (changeAllYears)
            {
                // Matches the same records as ChangeHoliday: same profile and same name.
                foreach (var dbHoliday in timecardDB.tblHOLIDAY.Where(t => t.refHolidayProfile == holiday.refHolidayProfile && t.Name == holiday.Name).ToList())
                {
                    timecardDB.Entry(dbHoliday).State = EntityState.Deleted;
                }
            }
            else
            {
                timecardDB.Entry(holiday).State = EntityState.Deleted;
            }

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen des Feiertags", true);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Gauss's Easter rule for the Gregorian calendar, with the constants 24 and 5 that hold
        /// for the years 1900 to 2099. The result is Easter Sunday as March 22 plus z days. Example
        /// for 2024: d = 10, e = 4, z = 33 % 7 + 4 = 9, so the date is March 31.
        /// </summary>
        public static DateTime GetEasterSunday(int year)
        {
            var d = year % 19;
            var e = (19 * d + 24) % 30;
            var z = (((2 * (year % 4)) + (4 * (year % 7)) + (6 * e) + 5) % 7) + e;
            // These are the two exceptions to the rule. z = 35 would give April 26 and z = 34
            // (with e = 28 and d > 10) would give April 25. Both are moved back one week, to April
            // 19 and April 18.
            if (z==35 || (z==34 && e==28 && d>10)) z = z - 7;  
            return (new DateTime(year, 3, 22).AddDays(z));
        }
    }
}
