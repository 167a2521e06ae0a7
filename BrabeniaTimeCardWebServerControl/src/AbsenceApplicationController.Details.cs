/*
 * Serves absence application detail rows as JSON and checks requested detail ranges for overlaps.
 * GetAbsAppDetails loads one detail row by id into a view model and fills its derived display
 * fields. For absences with fixed weighting that are not of clearance type, it also runs the
 * database validity check over the period and turns any conflicts into an HTML fragment through
 * makeHtmlStringFromData. checkAbsenceOverflow first confirms that the absence and the person
 * exist, then reports existing applications of the same person and absence whose detail ranges
 * intersect the requested one.
 */
using NLog;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using AbsAppResource = Brabenia.TimeCard.AbsenceApplication.AbsenceApplication;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class AbsenceApplicationController : TcDbController
    {
        #region private Members

        private static Logger Log = LogManager.GetCurrentClassLogger();

        #endregion

        #region Methods and Eventhandlers

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.SEARCH_UNCONFIRMED_ABSENCE_APPLICATIONS, Operations = Operation.READ)]
        public ActionResult GetAbsAppDetails(int detailsId)
        {
            // The query is only built here and runs at FirstOrDefault. A null Factor is mapped to
            // -1, and each of the three time type flags is true only for its own eTimeType value.
            var datas = timecardDB.tblABSAPP_DETAILS.Where(absAppDetails => absAppDetails.Id == detailsId).
                Select(absAppDetails => new AbsenceApplicationDetailsView() {
                    Id = absAppDetails.Id,
                    PersonId = absAppDetails.tblABSAPP.refPerson,
                    AbsAppId = absAppDetails.refAbsApp,
                    AbsenceId = absAppDetails.tblABSAPP.refAbsence,
                    From = absAppDetails.Begin,
                    To = absAppDetails.End,
                    Finished = absAppDetails.Finished,
                    DurationInt = absAppDetails.Duration,
                    FullDay = absAppDetails.eTimeType == (int)TimeType.FULL,
                    HalfDay = absAppDetails.eTimeType == (int)TimeType.HALF,
                    Manual = absAppDetails.eTimeType == (int)TimeType.MANUAL,
                    Factor = absAppDetails.Factor.HasValue ? absAppDetails.Factor.Value : -1,
                    OnHolidays = absAppDetails.CalcOnHolidays,
                    OnLeisureTime = absAppDetails.CalcOnLeisureTime,
                    WeekDays = absAppDetails.WeekDayMask,
                    Typ = absAppDetails.eType
                }); ;

            var ret = datas.FirstOrDefault();
            if (ret == null)
            {
                // An unknown id gives a JSON null body, not an error object.
                return Content(Newtonsoft.Json.JsonConvert.SerializeObject(null), "application/json");
            }
            ret.SetWeekdaysFromMask();
            ret.SetDurationAsString();
            // The conflict check runs only when the referenced absence has fixed weighting and the
            // detail itself is not a clearance entry.
            if (timecardDB.tblABSENCE.Any(t => t.Id == ret.AbsenceId && t.WeightingType == (int)AbsenceWeightingType.FIXED && ret.Typ != (int)AbsAppTyp.CLEARANCE_TYP))
            {
                var days = ret.setDays();
                // Integer division drops the remainder, e.g. 150 becomes 2.
                var durMin = ret.DurationInt /60; 
                var fromCKeck = ret.From;
                fromCKeck = fromCKeck.AddHours(0).AddMinutes(0);
                var toCheck = ret.To;
                // The end is pushed forward by 23:59, so a To at midnight covers that whole day.
                // Adding zero to the start leaves it unchanged.
                toCheck = toCheck.AddHours(23).AddMinutes(59);
                // Rows that belong to this same application are filtered out, so a detail never
                // conflicts with itself.
                var conflict = timecardDB.checkAbsenceIsValid(ret.PersonId, fromCKeck, toCheck, ret.OnLeisureTime, days, ret.Factor, durMin).Where(t => t.confAbsApp != ret.AbsAppId)
                    .Select(t => new SimpleListView()
                { Id = (int)t.confAbsApp, Name = t.confAbsence }
                ).ToList();
                
                if (conflict.Count > 0)
                {
                    // ConflictDays is set only when at least one conflict remains, otherwise it
                    // keeps its default.
                    ret.ConflictDays = makeHtmlStringFromData(conflict);
                }
            }

            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(ret), "application/json");
        }

        /// <summary>
        /// Each Name is split on '|', with index 1 used as the day and index 0 as the label, so
        /// every entry needs at least one '|'. A positive Id is shown as an application number,
        /// otherwise the label is used, e.g. Id 0 and "X|D" give "Überbuchung  am D durch X".
        /// Entries are separated by &lt;br&gt; and wrapped in one div.
        /// </summary>
        private string makeHtmlStringFromData(List<SimpleListView> entries)
        {
            string html = "<div>";
            bool other = false;
            foreach (SimpleListView entry in entries)
            {
                int id = entry.Id;
                string data = entry.Name;
                if (other)
                {
                    html += "<br>";
                }
                if (id > 0)
                {
                    html += "Überbuchung  am " + data.Split('|')[1] + " durch Antrag_"+ id + "</a>";
                }
                else
                {
                    html += "Überbuchung  am " + data.Split('|')[1] + " durch " + data.Split('|')[0];
                }
                other = true;
            }
            html += "</div>";
            return html;
        }


        public ActionResult checkAbsenceOverflow(AbsenceApplicationDetailsView absenceDetails)
        {
            // Both existence checks below return the same code 101 with the same resource text.
            ErrorResultView er = new ErrorResultView();
            if (timecardDB.tblABSENCE.Where(t => t.Id == absenceDetails.AbsenceId).FirstOrDefault() == null)
            {
                er.Code = 101;
                er.Text = AbsAppResource.ErrorCreateRequest;
                return Content(Newtonsoft.Json.JsonConvert.SerializeObject(er), "application/json");
            }

            if (timecardDB.tblPERSON.Where(t => t.Id == absenceDetails.PersonId).FirstOrDefault() == null)
            {
                er.Code = 101;
                er.Text = AbsAppResource.ErrorCreateRequest;
                return Content(Newtonsoft.Json.JsonConvert.SerializeObject(er), "application/json");
            }

            // The overlap test is inclusive on both ends, so a detail that ends exactly at the
            // requested From still counts. An application with several matching details yields its
            // id once per detail.
            var q = timecardDB.tblABSAPP.Join(timecardDB.tblABSAPP_DETAILS, aa => aa.Id, aad => aad.refAbsApp, (aa, aad) => new {aa, aad })
                .Where(h => h.aa.refPerson == absenceDetails.PersonId
                && h.aa.refAbsence == absenceDetails.AbsenceId
                && h.aad.Begin <= absenceDetails.To
                && h.aad.End >= absenceDetails.From).Select(h => h.aa.Id);
            

            var overlaps = q.ToList();

            if (overlaps != null && overlaps.Count() > 0)
            {
                er.Code = 101;
                er.Text = "Überlappung mit Anträgen " + string.Join(", ", overlaps);
                return Content(Newtonsoft.Json.JsonConvert.SerializeObject(er), "application/json");
            }

            // A JSON null body means no overlap was found.
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(null), "application/json");
        }


        #endregion
    }
}
