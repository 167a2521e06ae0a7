/*
 * Builds a person's year overview for the planner and returns it as JSON for a DevExtreme data
 * source. GetYearAbsData forwards to GetYearData, which picks a data source by oldVersion. With 0
 * or null it uses the database function fctGetScheduleYearData_v2, and with 2 it uses
 * fctGetScheduleYearData. With 3 it delegates to GetAbsOvrYearPerson. Any other value assembles
 * twelve month rows through GetOneMonth plus a sum row. Every branch runs its list through
 * DataSourceLoader.Load with the load options and serializes the result with Json.NET, and the
 * rights checks read the Webclient kept in the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;

using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using System.Globalization;
using System.Net.NetworkInformation;
using Microsoft.Owin;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PlannerController : TcDbController
    {
        #region GetYearAbsData
        /// <summary>
        /// Jahresdaten in Form einer AbsOverView
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.PlannerPersonAbsenceDays, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetYearAbsData( int id, int year, bool? homeoffice, int? oldVersion, string options, string absFilter, int? nColFilter, string personsFilter
            , int? nAltFilter
        )
        {
            // A freshly constructed DataSourceLoadOptions carries none of the grid's paging,
            // sorting or filtering from the request, so the rows are loaded with default options.
            // The int and bool arguments are passed on into GetYearData's nullable parameters.
            return this.GetYearData( new DataSourceLoadOptions(), id, year, homeoffice, oldVersion, options, absFilter, nColFilter, personsFilter, nAltFilter);
        }
        #endregion

        #region GetYearData()
        /// <summary>
        /// Requires read rights on the planner's person absence days. The parameters options,
        /// absFilter, nColFilter, personsFilter and nAltFilter are used only when oldVersion is 3,
        /// and homeoffice only in the final month-by-month branch.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.PlannerPersonAbsenceDays, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetYearData(DataSourceLoadOptions loadOptions, int? id, int? year, bool? homeoffice, int? oldVersion
            , string options
            , string absFilter
            , int? nColFilter
            , string personsFilter
            , int? nAltFilter
        )
        {
            // Both required values are checked before any .Value access further down. A missing
            // one surfaces as a plain Exception with a German message rather than as an HTTP error
            // result.
            if (id == null)
                throw new Exception("Es ist keine Person ausgewählt.");

            if (year == null)
                throw new Exception("Es ist kein Jahr ausgewählt.");

            // A missing oldVersion is treated as 0, which selects the fctGetScheduleYearData_v2
            // branch.
            if (oldVersion == null)
                oldVersion = 0;

            // The session's Webclient supplies the Elevated flag passed to the database functions
            // and the function rights checked in the final branch.
            Webclient Webclient = Session["Webclient"] as Webclient;
            List<PlanningMonthView> PlanningMonthViewList = new List<PlanningMonthView>();
            bool elevated = Webclient.Elevated;
            int idMitarbeiter = id.Value;
            string strResult = "";
            if (oldVersion == 0 || oldVersion == null)
            {
                // ToList materializes the query before Select, so int.Parse and the culture lookup
                // run in memory; LINQ to Entities could not translate them. month_ arrives as a
                // string, and int.Parse turns it into the row Id and the localized month name, so
                // "3" gives Id 3 and the current culture's name for March. A non-numeric value
                // makes int.Parse throw. A null isDepartmentGroupHeader makes .Value throw. When
                // PersonNoString is empty, the numeric PersonNo is used instead. D1 to D31 and
                // Color1 to Color31 are copied one-to-one per day of the month.
                PlanningMonthViewList = timecardDB.fctGetScheduleYearData_v2(year.Value, idMitarbeiter, DbHelper.GetCurrentPersonId(timecardDB), (int)Function.PlannerPersonAbsenceDays, elevated)
                        .ToList()
                        .Select(
                        p => new PlanningMonthView()
                        {
                            Id = int.Parse(p.month_),
                            PersonNo = String.IsNullOrEmpty(p.PersonNoString) ? p.PersonNo.ToString() : p.PersonNoString,
                            Firstname = p.Firstname,
                            Lastname = p.Lastname,
                            Department = p.Department,
                            ValidDays = new List<DateTime>(),
                            WorkingtimeProfile = p.wtProfile,
                            IsDeparmentGroupHeader = p.isDepartmentGroupHeader.Value,
                            Month = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(int.Parse(p.month_)),

                            //Kalendertage ermitteln

                            Holidays = p.Holidays,
                            Ill = p.Ill,
                            WorkingDays = p.WorkingDays,
                            AbsentDays = p.AbsentDays,
                            OfficeDays = p.OfficeDays,
                            HomeOfficeDays = p.HomeOfficeDays,

                            D1 = p.D1,
                            D2 = p.D2,
                            D3 = p.D3,
                            D4 = p.D4,
                            D5 = p.D5,
                            D6 = p.D6,
                            D7 = p.D7,
                            D8 = p.D8,
                            D9 = p.D9,
                            D10 = p.D10,
                            D11 = p.D11,
                            D12 = p.D12,
                            D13 = p.D13,
                            D14 = p.D14,
                            D15 = p.D15,
                            D16 = p.D16,
                            D17 = p.D17,
                            D18 = p.D18,
                            D19 = p.D19,
                            D20 = p.D20,
                            D21 = p.D21,
                            D22 = p.D22,
                            D23 = p.D23,
                            D24 = p.D24,
                            D25 = p.D25,
                            D26 = p.D26,
                            D27 = p.D27,
                            D28 = p.D28,
                            D29 = p.D29,
                            D30 = p.D30,
                            D31 = p.D31,

                            Color1 = p.COLOR1,
                            Color2 = p.COLOR2,
                            Color3 = p.COLOR3,
                            Color4 = p.COLOR4,
                            Color5 = p.COLOR5,
                            Color6 = p.COLOR6,
                            Color7 = p.COLOR7,
                            Color8 = p.COLOR8,
                            Color9 = p.COLOR9,
                            Color10 = p.COLOR10,
                            Color11 = p.COLOR11,
                            Color12 = p.COLOR12,
                            Color13 = p.COLOR13,
                            Color14 = p.COLOR14,
                            Color15 = p.COLOR15,
                            Color16 = p.COLOR16,
                            Color17 = p.COLOR17,
                            Color18 = p.COLOR18,
                            Color19 = p.COLOR19,
                            Color20 = p.COLOR20,
                            Color21 = p.COLOR21,
                            Color22 = p.COLOR22,
                            Color23 = p.COLOR23,
                            Color24 = p.COLOR24,
                            Color25 = p.COLOR25,
                            Color26 = p.COLOR26,
                            Color27 = p.COLOR27,
                            Color28 = p.COLOR28,
                            Color29 = p.COLOR29,
                            Color30 = p.COLOR30,
                            Color31 = p.COLOR31

                        }).ToList();

                // DataSourceLoader.Load applies the load options to the in-memory list, and the
                // result is serialized to a JSON string returned at the end.
                strResult = JsonConvert.SerializeObject(DataSourceLoader.Load(PlanningMonthViewList, loadOptions));
            }
            else if (oldVersion == 2)
            {
                // Same row mapping as the branch above, but fed by fctGetScheduleYearData with the
                // same arguments, so both branches produce the same PlanningMonthView shape.
                PlanningMonthViewList = timecardDB.fctGetScheduleYearData(year.Value, idMitarbeiter, DbHelper.GetCurrentPersonId(timecardDB), (int)Function.PlannerPersonAbsenceDays, elevated)
                    .ToList().Select(
                    p => new PlanningMonthView()
                    {
                        Id = int.Parse(p.month_),
                        PersonNo = String.IsNullOrEmpty(p.PersonNoString) ? p.PersonNo.ToString() : p.PersonNoString,
                        Firstname = p.Firstname,
                        Lastname = p.Lastname,
                        Department = p.Department,
                        ValidDays = new List<DateTime>(),
                        WorkingtimeProfile = p.wtProfile,
                        IsDeparmentGroupHeader = p.isDepartmentGroupHeader.Value,
                        Month = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(int.Parse(p.month_)),

                        //Kalendertage ermitteln

                        Holidays = p.Holidays,
                        Ill = p.Ill,
                        WorkingDays = p.WorkingDays,
                        AbsentDays = p.AbsentDays,
                        OfficeDays = p.OfficeDays,
                        HomeOfficeDays = p.HomeOfficeDays,

                        D1 = p.D1,
                        D2 = p.D2,
                        D3 = p.D3,
                        D4 = p.D4,
                        D5 = p.D5,
                        D6 = p.D6,
                        D7 = p.D7,
                        D8 = p.D8,
                        D9 = p.D9,
                        D10 = p.D10,
                        D11 = p.D11,
                        D12 = p.D12,
                        D13 = p.D13,
                        D14 = p.D14,
                        D15 = p.D15,
                        D16 = p.D16,
                        D17 = p.D17,
                        D18 = p.D18,
                        D19 = p.D19,
                        D20 = p.D20,
                        D21 = p.D21,
                        D22 = p.D22,
                        D23 = p.D23,
                        D24 = p.D24,
                        D25 = p.D25,
                        D26 = p.D26,
                        D27 = p.D27,
                        D28 = p.D28,
                        D29 = p.D29,
                        D30 = p.D30,
                        D31 = p.D31,

                        Color1 = p.COLOR1,
                        Color2 = p.COLOR2,
                        Color3 = p.COLOR3,
                        Color4 = p.COLOR4,
                        Color5 = p.COLOR5,
                        Color6 = p.COLOR6,
                        Color7 = p.COLOR7,
                        Color8 = p.COLOR8,
                        Color9 = p.COLOR9,
                        Color10 = p.COLOR10,
                        Color11 = p.COLOR11,
                        Color12 = p.COLOR12,
                        Color13 = p.COLOR13,
                        Color14 = p.COLOR14,
                        Color15 = p.COLOR15,
                        Color16 = p.COLOR16,
                        Color17 = p.COLOR17,
                        Color18 = p.COLOR18,
                        Color19 = p.COLOR19,
                        Color20 = p.COLOR20,
                        Color21 = p.COLOR21,
                        Color22 = p.COLOR22,
                        Color23 = p.COLOR23,
                        Color24 = p.COLOR24,
                        Color25 = p.COLOR25,
                        Color26 = p.COLOR26,
                        Color27 = p.COLOR27,
                        Color28 = p.COLOR28,
                        Color29 = p.COLOR29,
                        Color30 = p.COLOR30,
                        Color31 = p.COLOR31
                    }).ToList();

                strResult = JsonConvert.SerializeObject(DataSourceLoader.Load(PlanningMonthViewList, loadOptions));
            }
            else if (oldVersion == 3)
            {
                // This branch returns AbsenceOverview rows instead of PlanningMonthView rows,
                // filtered by the option and filter strings passed through from the request.
                List<AbsenceOverview> AbsOvrList = this.GetAbsOvrYearPerson(year.Value, id.Value, options, absFilter, nColFilter, personsFilter, nAltFilter);
                strResult = JsonConvert.SerializeObject(DataSourceLoader.Load(AbsOvrList, loadOptions));
            }
            else
            {
                // Edit and TimeMgmt rights on the same function decide, through GetAllowedPersons,
                // which person ids the current user may see.
                bool IsAdministration = Webclient.IsFunctionAllowed(Function.PlannerPersonAbsenceDays, Operation.Edit);
                bool IsLibTimeAdmin = Webclient.IsFunctionAllowed(Function.PlannerPersonAbsenceDays, Operation.TimeMgmt);

                List<int> PersonIds = DbHelper.GetAllowedPersons(timecardDB, IsAdministration, IsLibTimeAdmin, false);
                // The requested person must be among the allowed ids before any month data is
                // built in this branch.
                if (!PersonIds.Contains(id.Value))
                {
                    throw new Exception("Sie haben keine Rechte die Jahresübersicht von dieser Person anzuzeigen.");
                }

                // Without the Calendar right, the month rows keep only their Id and name: the day
                // counts are blanked below and no sum row is added.
                bool ohneKalenderDaten = !Webclient.IsFunctionAllowed(Function.PlannerPersonAbsenceDays, Operation.Calendar);

                // Yearly totals, one per day category, filled from the out values of GetOneMonth.
                float esumme = 0.0f;
                float hsumme = 0.0f;
                float aotsumme = 0.0f;
                float oabsumme = 0.0f;
                float HomeOfficesumme = 0.0f;
                float Office = 0.0f;

                // Months 1 to 12 become rows whose Id equals the month number. Id 0 is left for
                // the sum row.
                for (int i = 1; i <= 12; i++)
                {
                    PlanningMonthView view = new PlanningMonthView()
                    {
                        Id = Convert.ToInt32(i),
                        Month = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(i)
                    };
                    // The first day of the month is the month GetOneMonth works on; a year outside
                    // 1 to 9999 makes the DateTime constructor throw.
                    DateTime month = new DateTime(year.Value, i, 1);

                    float ill_, holidays_, absent_, working_, office_, homeoffice_;
                    // GetOneMonth fills the view for this month and returns the day counts through
                    // the out parameters. A null homeoffice is passed as false, lockedMonth is
                    // null and the fourth argument is false.
                    GetOneMonth(view, id.Value, month
                        , false
                        , homeoffice: (homeoffice.HasValue && homeoffice.Value), ohneKalenderTage: ohneKalenderDaten
                        , lockedMonth: null
                        , out ill_, out holidays_, out absent_, out working_, out office_, out homeoffice_
                    );

                    // This must come after GetOneMonth, because it overwrites the count strings
                    // GetOneMonth has just set with empty strings.
                    if (ohneKalenderDaten)
                    {
                        view.Holidays = string.Empty;
                        view.Ill = string.Empty;
                        view.WorkingDays = string.Empty;
                        view.AbsentDays = string.Empty;
                        view.OfficeDays = string.Empty;
                        view.HomeOfficeDays = string.Empty;
                    }
                    else
                    {
                        // Totals are only accumulated when calendar data may be shown, so without
                        // the right all totals stay 0.
                        esumme += ill_;
                        hsumme += holidays_;
                        aotsumme += working_;
                        oabsumme += absent_;
                        Office += office_;
                        HomeOfficesumme += homeoffice_;
                    }
                    PlanningMonthViewList.Add(view);
                }
                // The sum row is labelled "Summe" and uses Id 0, which no month row uses.
                PlanningMonthView summaryView = new PlanningMonthView()
                {
                    Id = 0,
                    Month = "Summe"
                };
                // A total of 0 leaves the property unset. A whole number prints without decimals
                // and anything else with one decimal. Since the cast truncates, 12.0 gives
                // (Int32)12 == 12 and prints "12", while 7.5 casts to 7, differs, and prints with
                // F1 using the current culture's decimal separator.
                if (esumme > 0)
                {
                    if ((Int32)esumme == esumme)
                        summaryView.Ill = esumme.ToString();
                    else
                        summaryView.Ill = esumme.ToString("F1");
                }
                // Same formatting rule as for the illness total, applied to holidays.
                if (hsumme > 0)
                {
                    if ((Int32)hsumme == hsumme)
                        summaryView.Holidays = hsumme.ToString();
                    else
                        summaryView.Holidays = hsumme.ToString("F1");
                }
                // Same formatting rule, applied to working days.
                if (aotsumme > 0)
                {
                    if ((Int32)aotsumme == aotsumme)
                        summaryView.WorkingDays = aotsumme.ToString();
                    else
                        summaryView.WorkingDays = aotsumme.ToString("F1");
                }
                // Same formatting rule, applied to absent days.
                if (oabsumme > 0)
                {
                    if ((Int32)oabsumme == oabsumme)
                        summaryView.AbsentDays = oabsumme.ToString();
                    else
                        summaryView.AbsentDays = oabsumme.ToString("F1");
                }
                // Same formatting rule, applied to office days.
                if (Office > 0)
                {
                    if ((Int32)Office == Office)
                        summaryView.OfficeDays = Office.ToString();
                    else
                        summaryView.OfficeDays = Office.ToString("F1");
                }
                // Same formatting rule, applied to home-office days.
                if (HomeOfficesumme > 0)
                {
                    if ((Int32)HomeOfficesumme == HomeOfficesumme)
                        summaryView.HomeOfficeDays = HomeOfficesumme.ToString();
                    else
                        summaryView.HomeOfficeDays = HomeOfficesumme.ToString("F1");
                }

                // The sum row is appended after December and only when calendar data is allowed,
                // matching the blanked month rows in the other case.
                if (!ohneKalenderDaten)
                    PlanningMonthViewList.Add(summaryView);


                // Load runs after the sum row is added, so sorting or filtering from the load
                // options applies to the sum row as well.
                strResult = JsonConvert.SerializeObject(DataSourceLoader.Load(PlanningMonthViewList, loadOptions));
            }
            // The JSON is serialized beforehand by Json.NET and returned as raw content with the
            // JSON media type, instead of going through MVC's Json result.
            return Content(strResult, "application/json");
        }
        #endregion
    }
}
