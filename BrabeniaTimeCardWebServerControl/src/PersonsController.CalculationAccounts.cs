/*
 * Serves JSON data about a person's calculation accounts: which accounts apply in a month, the
 * balance entries of one account in that month, and the change history of one balance row rebuilt
 * from the event log. Each action reads the Webclient from the session and checks the person
 * against DbHelper.GetAllowedPersons, using the write and full-access rights on Förderkonten.
 * Balance values are negated for holiday accounts. They are shown as days or as hours and minutes,
 * depending on the output format of the first linked absence entry. Deleted balance rows are
 * rebuilt from event-log records as placeholder rows.
 */
using ExtDataEntryTable;
using ExtDataEntryTree;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Services;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Web.Mvc;
using System.Web.Security;
using TcCore;
using System.Data.Entity;
using Brabenia.TimeCard.Persons;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.HolidayAccounts;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.Förderkonten, Operations = Operation.Lesen)]
        public ActionResult GetCalculationAccounts(int personID, DateTime date)
        {
            List<CalculationAccountView> dataList = new List<CalculationAccountView>();


            if (personID > 0)
            {
                var sesWebclient = HttpContext.Session[SessionData.WEBCLIENT] as Webclient;
                // Both flags go to GetAllowedPersons, which decides which person ids this user may
                // see. The same two rights are read in all three actions, so their permission
                // checks stay aligned.
                bool allowLimitedOfficeOnly = sesWebclient.IsFunctionAllowed(Function.Förderkonten, Operation.Schreiben);
                bool allowLimitedFullAccess = sesWebclient.IsFunctionAllowed(Function.Förderkonten, Operation.Alle);

                // A person outside the allowed set gets an empty JSON list, not an error status,
                // so the response looks like a person without accounts.
                if (DbHelper.GetAllowedPersons(timecardDB, allowLimitedOfficeOnly, allowLimitedFullAccess).Contains(personID) == false)
                    return Content(JsonConvert.SerializeObject(dataList), "application/json");

                foreach (var item in timecardDB.tblCALC_ACCOUNT.Where(t => t.refPerson == personID).ToList())
                {
                    bool allowSystemAccount = sesWebclient.IsFunctionAllowed(Function.Abrechnungsarten_Berechnungsarten, Operation.Lesen);
                    var item2 = item.tblCALCULATION;
                    // Calculations that are deleted or hidden are never listed, whatever the
                    // user's rights.
                    if (item2.Deleted == false && item2.Hidden == false)
                    {
                        // System accounts are shown only to users who may read
                        // Abrechnungsarten_Berechnungsarten. Non-system accounts pass
                        // unconditionally.
                        if (item2.SystemAccount == false || (allowSystemAccount == true && item2.SystemAccount == true))
                        {
                            var pPerson = new System.Data.Entity.Core.Objects.ObjectParameter("used", typeof(bool));
                            var pEnd = new System.Data.Entity.Core.Objects.ObjectParameter("used", typeof(bool));

                            // The stored procedure writes its result into the output parameter. It
                            // is called once for the window's first day and once for its last day.
                            timecardDB.uspIsCalcAccountUsed(personID, date, item.Id, pPerson);
                            // AddMonths(1).AddDays(-1) gives the last day inside the window. For a
                            // date on the 1st of a 31-day month, that is the 31st.
                            timecardDB.uspIsCalcAccountUsed(personID, date.AddMonths(1).AddDays(-1), item.Id, pEnd);


                            // The account is listed if the procedure reports it used on either
                            // boundary day.
                            if ((bool)pPerson.Value || (bool)pEnd.Value)
                            {
                                var calcAccount = new CalculationAccountView()
                                {
                                    Id = item2.Id,
                                    Name = item2.Name
                                };

                                int outputFormat = 0;
                                // Only the first linked absence entry decides the unit. Without
                                // one, outputFormat stays 0 and is compared with Day like any
                                // other value.
                                var absence = item2.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                                if (absence != null)
                                {
                                    outputFormat = absence.eOutputFormat;
                                }
                                calcAccount.IsDays = outputFormat == (int)ExtAbsenceEntry.EOutputFormat.Day;

                                dataList.Add(calcAccount);
                            }
                        }
                    }
                }
            }
            return Content(JsonConvert.SerializeObject(dataList), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Förderkontenstand, Operations = Operation.Lesen)]
        public ActionResult GetCalculationAccountsBalance(int personID, int calculationID, DateTime date)
        {

            List<CalculationAccountBalanceView> dataList = new List<CalculationAccountBalanceView>();

            if (personID > 0)
            {
                var sesWebclient = HttpContext.Session[SessionData.WEBCLIENT] as Webclient;
                bool allowLimitedOfficeOnly = sesWebclient.IsFunctionAllowed(Function.Förderkonten, Operation.Schreiben);
                bool allowLimitedFullAccess = sesWebclient.IsFunctionAllowed(Function.Förderkonten, Operation.Alle);

                if (DbHelper.GetAllowedPersons(timecardDB, allowLimitedOfficeOnly, allowLimitedFullAccess).Contains(personID) == false)
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden);


                // When the person has no account for this calculation, the result is an empty
                // list.
                var calcAccount = timecardDB.tblCALC_ACCOUNT.Where(t => t.refPerson == personID && t.refCalculation == calculationID).FirstOrDefault();
                if (calcAccount != null)
                {
                    var endDate = date.AddMonths(1);
                    foreach (var acc_balance in calcAccount.tblCALC_ACC_BALANCE.Where(t => t.BalanceDate >= date && t.BalanceDate < endDate).OrderBy(t => t.BalanceDate))
                    {
                        var data = new CalculationAccountBalanceView()
                        {
                            Id = acc_balance.Id,
                            PersonId = personID,
                            CalculationId = calculationID,
                            CalcAccount = acc_balance.refCalcAccount,
                            BalanceDate = acc_balance.BalanceDate,
                            Reason = acc_balance.Reason,
                            AddToTotal = acc_balance.AddToTotal,
                            LastChanged = string.Empty
                        };

                        // LastChanged stays empty unless the row has both a creation time and a
                        // creator id that matches a person.
                        if (acc_balance.Created != null && acc_balance.refCreator != null)
                        {
                            var person = timecardDB.tblPERSON.Where(t => t.Id == acc_balance.refCreator.Value).FirstOrDefault();
                            if (person != null)
                            {
                                data.LastChanged = Persons.Persons.LastChanged;
                                // The template's #1, #2 and #3 placeholders are replaced with the
                                // creation time, the creator's first name and the creator's
                                // surname.
                                data.LastChanged = data.LastChanged.Replace("#1", acc_balance.Created.Value.ToString("dd.MM.yyyy HH:mm:ss"));
                                data.LastChanged = data.LastChanged.Replace("#2", person.Firstname);
                                data.LastChanged = data.LastChanged.Replace("#3", person.Surname);
                            }
                        }

                        int outputFormat = 0;
                        var absence = calcAccount.tblCALCULATION.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                        if (absence != null)
                        {
                            outputFormat = absence.eOutputFormat;
                        }

                        if (IsHolidaysAccount(calcAccount.Id))
                        {
                            // Holiday accounts are stored with the opposite sign, so the value is
                            // negated for display. A stored -2.0 is shown as 2.0.
                            data.Value = -acc_balance.Value;
                        }
                        else
                        {
                            data.Value = acc_balance.Value;
                        }

                        if (outputFormat == (int)ExtAbsenceEntry.EOutputFormat.Day)
                        {
                            data.IsDays = true;
                            data.FormattedValue = $"{data.Value.ToString("0.0")} {Holidays.HolidayDaysText}";
                        }
                        else
                        {
                            data.IsDays = false;
                            // In this branch the value is a count of seconds. The cast to int
                            // truncates any fraction toward zero.
                            int seconds = (int)data.Value;
                            data.FormattedValue = string.Empty;
                            // The sign is taken off first so the division works on a positive
                            // number. The minus is then written only once, in front of the hours.
                            if (seconds < 0)
                            {
                                seconds = -seconds;
                                data.FormattedValue = "-";
                            }
                            int hours = seconds / 3600;
                            seconds -= hours * 3600;
                            int minutes = seconds / 60;
                            // Seconds under a full minute are dropped. For 5430 seconds: 1 hour,
                            // 1830 left, 30 minutes, giving "1:30" plus the hours text. For -5430
                            // the output is "-1:30". Minutes are padded to two digits.
                            data.FormattedValue += $"{hours}:{minutes,2:00} {Holidays.HolidayHoursText}";
                        }
                        dataList.Add(data);

                    }

                    // Event-log values are stored as strings, so the account id is turned into a
                    // string before it is compared in the query.
                    var v = calcAccount.Id.ToString();

                    // Picks event-log records of tblCALC_ACC_BALANCE with action code 3 whose
                    // logged refCalcAccount equals this account. Each one marks a balance row
                    // whose date is looked up next.
                    foreach (var ev in timecardDB.tblEVENTLOG.Where(t => t.TableName == "tblCALC_ACC_BALANCE" && t.eAction == 3
                                    && t.ColumnName == "refCalcAccount" && t.Value == v))
                    {
                        // The balance date of the same logged row is found through its shared
                        // TablePk.
                        var ss = timecardDB.tblEVENTLOG.Where(t => t.TablePk == ev.TablePk && t.ColumnName == "BalanceDate")
                            .Select(t => t.Value).FirstOrDefault();

                        DateTime ds;
                        // If parsing fails, ds stays DateTime.MinValue. That value lies outside
                        // any window starting later, so the record is skipped.
                        DateTime.TryParseExact(ss, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ds);
                        if (ds >= date && ds < date.AddMonths(1))
                        {
                            // These rows have no stored value. Id holds the negated TablePk of the
                            // logged row, and the deleted-carry-over text is used as both the
                            // value text and the reason.
                            var data = new CalculationAccountBalanceView()
                            {
                                Id = -ev.TablePk,
                                PersonId = personID,
                                CalculationId = calculationID,
                                CalcAccount = calcAccount.Id,
                                BalanceDate = ds,
                                Value = 0,
                                FormattedValue = Persons.Persons.DeletedCarryOver,
                                Reason = $"*** {Persons.Persons.DeletedCarryOver} *** ",
                                AddToTotal = true,
                                LastChanged = string.Empty
                            };
                            dataList.Add(data);
                        }
                    }
                }
            }
            return Content(JsonConvert.SerializeObject(dataList), "application/json");
        }



        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Förderkontenstand, Operations = Operation.Lesen)]
        public ActionResult GetManualBalanceHistory(int id)
        {
            List<ManualBalanceHistoryView> dataList = new List<ManualBalanceHistoryView>();
            ManualBalanceHistoryView dataEntry = new ManualBalanceHistoryView() { Id = 0, ActionTime = DateTime.Now };
            int dataId = 1;
            DateTime actionTime = DateTime.MinValue;
            bool isHolidaysAccount = false;
            double dataValue = 0;

            var sesWebclient = HttpContext.Session[SessionData.WEBCLIENT] as Webclient;
            bool allowLimitedOfficeOnly = sesWebclient.IsFunctionAllowed(Function.Förderkonten, Operation.Schreiben);
            bool allowLimitedFullAccess = sesWebclient.IsFunctionAllowed(Function.Förderkonten, Operation.Alle);
            // The allowed set is computed before the account is known. Each logged account id is
            // then checked against it.
            var allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowLimitedOfficeOnly, allowLimitedFullAccess);

            var accountValues = timecardDB.tblEVENTLOG.Where(t => t.TablePk == id && t.TableName == "tblCALC_ACC_BALANCE"
                                    && t.ColumnName == "refCalcAccount").Select(t => t.Value).ToList();
            foreach (var accountValue in accountValues)
            {
                // Values that do not parse, and account ids that no longer exist, are skipped here
                // and do not cause a 403.
                if (int.TryParse(accountValue, out int accountId))
                {
                    var account = timecardDB.tblCALC_ACCOUNT.Where(t => t.Id == accountId).FirstOrDefault();
                    if (account != null && allowedPersons.Contains(account.refPerson) == false)
                        return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
                }
            }

            // Ordering by ActionTime is needed because grouping compares each event with the time
            // of the current group's first event.
            foreach (var eventlog in timecardDB.tblEVENTLOG.Where(t => t.TablePk == id && t.TableName == "tblCALC_ACC_BALANCE").OrderBy(t => t.ActionTime))
            {
                // actionTime starts at MinValue, so the first event always opens a group. The
                // first entry has Id 0 and is therefore never flushed.
                if (Math.Abs((eventlog.ActionTime - actionTime).TotalSeconds) > 1)
                {
                    if (dataEntry.Id != 0)
                    {
                        // The finished entry gets its value only at flush time. The sign is
                        // applied from isHolidaysAccount as known at that point.
                        dataEntry.Value = isHolidaysAccount ? -dataValue : dataValue;
                        dataList.Add(dataEntry);
                    }
                    var de = new ManualBalanceHistoryView();
                    de.Id = dataId;
                    de.Action = eventlog.eAction;
                    de.ActionTime = eventlog.ActionTime;
                    // Each new entry copies the previous entry's fields. A column not logged again
                    // in a later group keeps its last value, so every entry shows the full row
                    // state.
                    de.Account = dataEntry.Account;
                    de.AccountType = dataEntry.AccountType;
                    de.AddToTotal = dataEntry.AddToTotal;
                    de.BalanceDate = dataEntry.BalanceDate;
                    de.ManualChange = dataEntry.ManualChange;
                    // The user name is resolved for the event's time.
                    de.Name = DbHelper.GetUserName(timecardDB, eventlog.User, eventlog.ActionTime);
                    de.Reason = dataEntry.Reason;
                    de.Value = dataEntry.Value;

                    dataId++;
                    dataEntry = de;
                    actionTime = eventlog.ActionTime;
                }
                switch (eventlog.ColumnName)
                {
                    case "refCalcAccount":
                        int.TryParse(eventlog.Value, out int ia);
                        var acc = timecardDB.tblCALC_ACCOUNT.Where(t => t.Id == ia).FirstOrDefault();
                        if (acc != null)
                        {
                            var calculation = acc.tblCALCULATION;
                            dataEntry.Account = calculation.Name;
                            // AccountType is 1 by default. It becomes 2 only for calculations of
                            // type code 2 whose first absence entry uses the Day output format.
                            dataEntry.AccountType = 1;
                            if (calculation.eType == 2)
                            {
                                var absence = calculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                                if (absence != null)
                                {
                                    if (absence.eOutputFormat == (int)ExtAbsenceEntry.EOutputFormat.Day)
                                        dataEntry.AccountType = 2;

                                    // This flag persists across groups. It affects every later
                                    // flush, including the final one.
                                    isHolidaysAccount = absence.tblABSENCE.eType == (int)Absence.EAbsenceType.Holidays;
                                }
                            }
                        }
                        break;
                    case "BalanceDate":
                        // This parse is culture-dependent. On failure BalanceDate becomes
                        // DateTime.MinValue.
                        DateTime.TryParse(eventlog.Value, out DateTime bd);
                        dataEntry.BalanceDate = bd;
                        break;
                    case "Value":
                        // The logged value is parsed with the invariant culture. It is held in
                        // dataValue rather than on the entry, so it can be signed when the entry
                        // is flushed.
                        double.TryParse(eventlog.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double du);
                        dataValue = du;
                        break;
                    case "Reason":
                        dataEntry.Reason = eventlog.Value;
                        break;
                    case "AddToTotal":
                        // Only the exact string "1" means true. Any other logged value gives
                        // false.
                        dataEntry.AddToTotal = eventlog.Value == "1";
                        break;
                    case "ManualChange":
                        dataEntry.ManualChange = eventlog.Value == "1";
                        break;
                    case "Created":
                        break;
                    default:
                        break;
                }
            }
            // The last group has no later event to flush it, so it is added here.
            if (dataEntry.Id != 0)
            {
                dataEntry.Value = isHolidaysAccount ? -dataValue : dataValue;
                dataList.Add(dataEntry);
            }
            return Content(JsonConvert.SerializeObject(dataList), "application/json");
        }
    }
}
