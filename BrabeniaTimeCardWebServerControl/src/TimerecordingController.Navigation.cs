/*
 * Serves JSON for moving through a person's monthly time overview: the default calculation for a
 * person and date, the start date of the next or previous period, and the neighbouring employee in
 * a name-sorted list. The date and calculation actions first rebuild the set of person ids the
 * session's Webclient may see and throw when the requested id is outside it. The employee lookup
 * instead walks only the persons allowed by both its time-management and portal rights. Period
 * starts begin at the first day of a month and are shifted by the first integer value of the
 * schedule DbHelper.GetLastCreatedSchedule returns for the person's time-recording profile.
 * GetCalculationOfPerson is shared by the calculation action and the employee lookup to fill in
 * the calculation id and name.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Collects the calculations visible to the current user from the Calculate schedules of
        /// the person's time-recording profile, checked at day and at day plus one month minus one
        /// day (15 March and 14 April). calculationId and calculationName end as the last
        /// calculation added, or -1 and NoDataAvailable when none is found. When more than one is
        /// found and exactly one is marked DefaultMonthOverview, only that one is returned and
        /// reported. Throws when the person id does not exist.
        /// </summary>
        private List<CalculationTemplateView> GetCalculationOfPerson(int personId, DateTime day, out int calculationId, out string calculationName)
        {
            List<CalculationTemplateView> list = new List<CalculationTemplateView>();

            // Fallback outputs, kept when no profile, schedule or visible calculation is found.
            calculationId = -1;
            calculationName = Brabenia.TimeCard.Timerecording.Timerecording.NoDataAvailable;

            tblPERSON person = timecardDB.tblPERSON.Find(personId);
            if (person == null)
            {
                throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.PersonNotFound);
            }

            // Without a profile valid on day the list stays empty and the fallback outputs are
            // returned.
            tblTREC_PROFILE trec_profile = DbHelper.GetTRecProfile(timecardDB, person, day);
            if (trec_profile != null)
            {
                // Find schedules of current month and next month
                for (int i = 0; i < 2 /*get only schedules of current month and next month*/; i++)
                {
                    // The first pass uses day itself and the second uses day plus one month minus
                    // one day, so both passes can hit the same schedule; the duplicate check below
                    // absorbs that.
                    DateTime day2 = day;
                    if (i == 1)
                        day2 = day.AddMonths(1).AddDays(-1);

                    // Among the profile's Calculate schedules valid on day2 (open-ended when
                    // ValidTo is null), the one with the highest Id wins.
                    tblSCHEDULE schedule = (from t in timecardDB.tblSCHEDULE where
                                            t.refTRecProfile == trec_profile.Id &&
                                            t.eScheduleTask == (int)tblSCHEDULETASK.Calculate &&
                                            t.ValidFrom <= day2 &&
                                            ((!t.ValidTo.HasValue) ||
                                             (t.ValidTo.HasValue && t.ValidTo.Value >= day2))
                                            orderby t.Id descending
                                            select t).FirstOrDefault();
                    if (schedule != null)
                    {
                        // Only the first multiple entry of the schedule contributes calculations.
                        tblSCHEDULE_MULTIPLE schedMulti = schedule.tblSCHEDULE_MULTIPLE.FirstOrDefault();
                        if (schedMulti != null)
                        {
                            // Expects the session to hold a Webclient. Users allowed to view
                            // system accounts get every calculation, others only those whose
                            // SystemAccount flag is false.
                            bool currentUserCanSeeSystemCalculations = (this.HttpContext.Session["Webclient"] as Webclient).IsFunctionAllowed(Function.SystemAccountView, Operation.View);

                            foreach (ltblSCHEDULE_CALCULATION calc in schedMulti.ltblSCHEDULE_CALCULATION.Where(x => ((currentUserCanSeeSystemCalculations || (!currentUserCanSeeSystemCalculations && (!x.tblCALCULATION.SystemAccount))))).ToList())
                            {
                                int id = calc.tblCALCULATION.Id;
                                // Keeps each calculation Id once across both passes, in order of
                                // first appearance.
                                if (!list.Where(x => x.Id == id).Any())
                                {
                                    // Overwritten for each new calculation, so without a single
                                    // default the outputs name the last one added.
                                    calculationId = id;                                    
                                    calculationName = calc.tblCALCULATION.Name;

                                    list.Add(new CalculationTemplateView() { Id = id, Name = calc.tblCALCULATION.Name, IsSystemAccount = calc.tblCALCULATION.SystemAccount, IsDefaultMonthOverview = calc.tblCALCULATION.DefaultMonthOverview });
                                }
                            }
                        }
                    }
                }
            }

            if (list.Count > 1)
            {
                // Example: with three calculations and one flagged DefaultMonthOverview, just that
                // one is returned and reported. With two flagged or none, all three are returned
                // and the last added stays the output.
                if (list.Where(x => x.IsDefaultMonthOverview == true).ToList().Count == 1)
                {
                    List <CalculationTemplateView> temp = new List<CalculationTemplateView>();
                    temp.AddRange(list.Where(x => x.IsDefaultMonthOverview == true));
                    calculationId = temp[0].Id;
                    calculationName = temp[0].Name;
                    return temp;
                }
            }

            return list;
        }
        
        /// <summary>
        /// GET endpoint that returns an EmployeeView with the person's Id, an empty name, and the
        /// calculation GetCalculationOfPerson picks for the given day, or for today when day is
        /// null.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeListTimeManagement, Operations = Operation.View, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.PortalEmployeeList, Operations = Operation.View, Order = 1)]
        public ActionResult DefaultCalculationAccount(int Id, string day)
        {
            Webclient Webclient_Context = this.HttpContext.Session["Webclient"] as Webclient;

            // Access to other employees allowed?
            bool OtherEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherDepartmentsOrAllEmployees);
            bool OtherSupervisorEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherCostCentersOrDivisions);
            // Person ids the current user may open, widened by the two EmployeeListTimeManagement
            // rights for other departments and for other cost centers or divisions.
            List<int> personIds = DbHelper.GetAllowedPersons(timecardDB, OtherEmployeesAccess, OtherSupervisorEmployeesAccess, false);

            // A person outside that set fails with an exception rather than an empty result.
            if (!personIds.Contains(Id))
            {
                throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.MonthOverviewMissingRights);
            }

            DateTime dayToRead = DateTime.Today;
            if (day != null)
            {
                // DateTime.Parse uses the server's current culture and throws on text it cannot
                // read.
                dayToRead = DateTime.Parse(day);
            }

            EmployeeView emp = new EmployeeView() { Id = Id, Name = string.Empty };

            int calculationId;
            string calculationName;
            // Only the out values are used; the returned list is not sent.
            var  list2 = GetCalculationOfPerson(Id, dayToRead, out calculationId, out calculationName);

            emp.CalculationId = calculationId;
            emp.CalculationName = calculationName;

            return Content(JsonConvert.SerializeObject(emp), "application/json");
        }
        
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeListTimeManagement, Operations = Operation.View, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.PortalEmployeeList, Operations = Operation.View, Order = 1)]
        public ActionResult GetNextMonth(int Id, string day)
        {
            Webclient Webclient_Context = this.HttpContext.Session["Webclient"] as Webclient;

            // Access to other employees allowed?
            bool OtherEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherDepartmentsOrAllEmployees);
            bool OtherSupervisorEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherCostCentersOrDivisions);
            List<int> personIds = DbHelper.GetAllowedPersons(timecardDB, OtherEmployeesAccess, OtherSupervisorEmployeesAccess, false);

            if (!personIds.Contains(Id))
            {
                throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.MonthOverviewMissingRights);
            }

            // Defaults to today's UTC date when day is not given.
            DateTimeOffset dateTimeOffset = DateTimeOffset.UtcNow.Date;
            if(day != null)
            {
                dateTimeOffset = DateTimeOffset.Parse(day);
            }

            // Moves to the first day of the month: day 20 means AddDays(-19).
            dateTimeOffset = dateTimeOffset.AddDays(-dateTimeOffset.Day + 1);

            // Steps to the first day of the following month. Because the day is already 1, short
            // months cannot clip the result.
            dateTimeOffset = dateTimeOffset.AddMonths(1);

            // A missing person, profile or schedule leaves the first of the month as the answer.
            tblPERSON p = timecardDB.tblPERSON.Where(t => t.Id == Id ).FirstOrDefault();
            if (p != null)
            {
                DateTime time = new DateTime(dateTimeOffset.Year, dateTimeOffset.Month, dateTimeOffset.Day);
                tblTREC_PROFILE trec_profile = DbHelper.GetTRecProfile(timecardDB, p, time);
                if (trec_profile != null)
                {
                    tblSCHEDULE sched = DbHelper.GetLastCreatedSchedule(timecardDB, trec_profile.Id, time);
                    if (sched != null)
                    {
                        // The first integer value of the schedule is taken as the day of the month
                        // on which the period starts. An empty set yields 0, and zero or negative
                        // values leave the first of the month.
                        int iFromDay = sched.ltblSCHEDULE_INT.Select(t => t.Value).FirstOrDefault();
                        if (iFromDay > 0)
                        {
                            // Example: from 20 March the month start is 1 April, and a value of 16
                            // gives 16 April.
                            dateTimeOffset = dateTimeOffset.AddDays(iFromDay - 1);
                        }
                    }
                }
            }

            // Serialized as a DateTimeOffset, offset included, so the caller receives both date
            // and offset.
            return Content(JsonConvert.SerializeObject(dateTimeOffset), "application/json");
        }
        /// <summary>
        /// Same steps as GetNextMonth but one month back: 20 March gives 1 February, or 16 February
        /// with a schedule value of 16.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeListTimeManagement, Operations = Operation.View, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.PortalEmployeeList, Operations = Operation.View, Order = 1)]
        public ActionResult GetPreviousMonth(int Id, string day)
        {
            Webclient Webclient_Context = this.HttpContext.Session["Webclient"] as Webclient;

            // Access to other employees allowed?
            bool OtherEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherDepartmentsOrAllEmployees);
            bool OtherSupervisorEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherCostCentersOrDivisions);
            List<int> personIds = DbHelper.GetAllowedPersons(timecardDB, OtherEmployeesAccess, OtherSupervisorEmployeesAccess, false);

            if (!personIds.Contains(Id))
            {
                throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.MonthOverviewMissingRights);
            }

            DateTimeOffset dateTimeOffset = DateTimeOffset.UtcNow.Date;
            if (day != null)
            {
                dateTimeOffset = DateTimeOffset.Parse(day);
            }

            dateTimeOffset = dateTimeOffset.AddDays(-dateTimeOffset.Day + 1);

            dateTimeOffset = dateTimeOffset.AddMonths(-1);

            // As in GetNextMonth, without a person, profile or schedule the first of the month is
            // returned unshifted.
            tblPERSON p = timecardDB.tblPERSON.Where(t => t.Id == Id).FirstOrDefault();
            if (p != null)
            {
                DateTime time = new DateTime(dateTimeOffset.Year, dateTimeOffset.Month, dateTimeOffset.Day);
                tblTREC_PROFILE trec_profile = DbHelper.GetTRecProfile(timecardDB, p, time);
                if (trec_profile != null)
                {
                    tblSCHEDULE sched = DbHelper.GetLastCreatedSchedule(timecardDB, trec_profile.Id, time);
                    if (sched != null)
                    {
                        int iFromDay = sched.ltblSCHEDULE_INT.Select(t => t.Value).FirstOrDefault();
                        if (iFromDay > 0)
                        {
                            dateTimeOffset = dateTimeOffset.AddDays(iFromDay - 1);
                        }
                    }
                }
            }

            return Content(JsonConvert.SerializeObject(dateTimeOffset), "application/json");
        }

        /// <summary>
        /// Returns the employee that directly precedes Id in the name-sorted list of persons the
        /// user may see, with a display name, calculation and period start date. up sorts
        /// descending, so the preceding entry becomes the alphabetically following one. When Id is
        /// first in the order or not in the list at all, an EmployeeView with Id 0 and an empty
        /// name is returned instead of an exception.
        /// </summary>
        private ActionResult GetEmployeeOrdered(int Id, string day, string departments, bool up)
        {
            Webclient Webclient_Context = this.HttpContext.Session["Webclient"] as Webclient;

            // Access to other employees allowed?
            bool OtherEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherDepartmentsOrAllEmployees);
            bool OtherSupervisorEmployeesAccess = Webclient_Context.IsFunctionAllowed(Function.EmployeeListTimeManagement, Operation.EmployeesOfOtherCostCentersOrDivisions);
            List<int> personIds = DbHelper.GetAllowedPersons(timecardDB, OtherEmployeesAccess, OtherSupervisorEmployeesAccess, false);

            // Access to other employees allowed (PortalEmployeelist)
            bool OtherEmployeesAccessPortal = Webclient_Context.IsFunctionAllowed(Function.PortalEmployeeList, Operation.EmployeesOfOtherDepartmentsOrAllEmployees);
            bool OtherSupervisorEmployeesAccessPortal = Webclient_Context.IsFunctionAllowed(Function.PortalEmployeeList, Operation.EmployeesOfOtherCostCentersOrDivisions);
            // A person is listed only when both the time-management rights and the portal
            // employee-list rights allow them.
            List<int> personIdsPortal = DbHelper.GetAllowedPersons(timecardDB, OtherEmployeesAccessPortal, OtherSupervisorEmployeesAccessPortal, false);

            DateTime dayToSearch = DateTime.Today;
            if (day != null)
                dayToSearch = DateTime.Parse(day);


            // First find all employees
            List <EmployeeView> list = new List <EmployeeView>();
            foreach(int iPersonId in personIds)
            {
                if (!personIdsPortal.Contains(iPersonId)) continue;
                 
                // departments is split on commas and matched exactly, without trimming, against
                // each person's department as of today, not as of the requested day.
                if (!string.IsNullOrEmpty(departments))
                {
                    string[] array = departments.Split(',');
                    string strDepartment;
                    DbHelper.GetDepartment(timecardDB, iPersonId, DateTime.Today, out strDepartment);
                    if (!array.Contains(strDepartment))
                        continue;
                }

                // Persons flagged Deleted, or without an employee record, are left out.
                tblEMPLOYEE emp = timecardDB.tblEMPLOYEE.Where(t => t.refPerson == iPersonId && (t.tblPERSON.Deleted == false)).FirstOrDefault();
                if (emp != null)
                {
                    // Employees terminated before the searched day are skipped; one terminated on
                    // that very day stays in the list.
                    if (emp.DateOfTermination.HasValue)
                    {
                        if (emp.DateOfTermination.Value < dayToSearch)
                            continue;
                    }
                            
                    // The sort key is "Surname Firstname", which differs from the display name
                    // built later.
                    EmployeeView v = new EmployeeView() { Id = iPersonId, Name = emp.tblPERSON.Surname + " " + emp.tblPERSON.Firstname };
                    list.Add(v);
                }
            }

            // Sort after surname, firstname
            int iLastPerson = -1;
            tblPERSON lastPerson = null;
            List<EmployeeView> templistview = null;
            // Ascending when up is false, descending when it is true.
            if (up)
                templistview = list.OrderByDescending(t => t.Name).ToList();
            else
                templistview = list.OrderBy(t => t.Name).ToList();

            // Go through list and search actual employee
            foreach (EmployeeView ev in templistview)
            {
                // iLastPerson holds the entry seen just before Id. When Id is first it is still
                // -1, so the lookup finds no person unless one has Id -1.
                if (ev.Id == Id)
                {
                    lastPerson = timecardDB.tblPERSON.Where(t => t.Id == iLastPerson).FirstOrDefault();
                    break;
                }
                iLastPerson = ev.Id;
            }


            EmployeeView emp2 = new EmployeeView() { Id = 0, Name = string.Empty };
            // Id was first in the order or not present in the list.
            if (lastPerson == null)
            {
                return Content(JsonConvert.SerializeObject(emp2), "application/json");
            }

            emp2.Id = lastPerson.Id;
            // First employee record of the neighbour; its RecordingBegin can raise the search day
            // below.
            tblEMPLOYEE employee = lastPerson.tblEMPLOYEE.FirstOrDefault();
            // The name of employee
            if (String.IsNullOrEmpty(lastPerson.NamePrefix))
                emp2.Name = (lastPerson.Title + " " + lastPerson.Firstname + " " + lastPerson.Surname).Trim();
            else
                emp2.Name = (lastPerson.Title + " " + lastPerson.Firstname + " " + lastPerson.NamePrefix + " " + lastPerson.Surname).Trim();

            // A search day before recording began is moved up to RecordingBegin, so the
            // calculation and start date refer to a month with recorded data.
            if ((employee != null) && (dayToSearch < employee.RecordingBegin))
                dayToSearch = employee.RecordingBegin;

            int calculationId;
            string calculationName;
            // Only calculationId and calculationName are used; the returned list is discarded.
            var list2 = GetCalculationOfPerson(emp2.Id, dayToSearch, out calculationId, out calculationName);

            emp2.CalculationId = calculationId;
            emp2.CalculationName = calculationName;

            // Attendance begin on first day of month
            emp2.FirstDate = string.Format("{0:D4}-{1:D2}-{2:D2}", dayToSearch.Year, dayToSearch.Month, 1 );

            // The schedule's first integer value replaces the day in FirstDate: a search day in
            // May with value 16 yields yyyy-05-16.
            tblTREC_PROFILE trec_profile = DbHelper.GetTRecProfile(timecardDB, lastPerson, dayToSearch);
            if (trec_profile != null)
            {
                tblSCHEDULE sched = DbHelper.GetLastCreatedSchedule(timecardDB, trec_profile.Id, dayToSearch);
                if (sched != null)
                {
                    // DefaultIfEmpty(1) makes a schedule without values start on day 1, and zero
                    // or negative values are raised to 1 as well.
                    int iFromDay = sched.ltblSCHEDULE_INT.Select(t => t.Value).DefaultIfEmpty(1).FirstOrDefault();
                    if (iFromDay <= 0)
                        iFromDay = 1;
                    emp2.FirstDate = string.Format("{0:D4}-{1:D2}-{2:D2}", dayToSearch.Year, dayToSearch.Month, iFromDay);

                }
            }

            return Content(JsonConvert.SerializeObject(emp2), "application/json");
        }



        /// <summary>
        /// GET endpoint that returns the employee listed just before Id in ascending name order, as
        /// built by GetEmployeeOrdered.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeListTimeManagement, Operations = Operation.View, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.PortalEmployeeList, Operations = Operation.View, Order = 1)]

        public ActionResult GetPreviousEmployee(int Id, string day, string departments)
        {
            return GetEmployeeOrdered(Id, day, departments, false);
        }
    }
}
