/*
 * Lets HR add, edit and delete manual balance corrections on a person's calculation account, and
 * returns each outcome as a JSON ErrorResultView whose Code is 0 on success. Both actions refuse
 * people without an employee license and any correction dated on or before the stored monthly
 * closing date. After a successful save they post a notification that describes the change,
 * formatted either in days or as hours and minutes. Both then ask the database to recalculate the
 * person's daily balances from the day before the affected date up to today.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Data.Entity;
using System.Linq;
using System.Security;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController : TcDbController
    {
        
        #region Methods to support the person/calculation/balance

        /// <summary>
        /// updates the given balance
        /// </summary>
        /// <param name="balanceView"></param>
        /// <returns></returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HR_BALANCE, Operations = Operation.MODIFY)]
        public ActionResult UpdateCalculationAccountsBalance(CalculationAccountBalanceView balanceView)
        {
            // The success text is the default; every early return overwrites Code and Text with a
            // specific error before serialising.
            var ret = new ErrorResultView() { Code = 0, Text = "Saldenübertrag wurde hinzugefügt." };
            // Stays true when an existing record is edited and becomes false when a new record is
            // created; it picks the notification wording and the recalculation start.
            bool addOperation = true;
            float oldValue = 0.0f;
            DateTime oldDate = DateTime.Today;

            // DefaultIfEmpty(false) makes a person with no row in viewEMPLOYEE count as
            // unlicensed, so First() cannot throw on an empty result.
            if (!(timecardDB.viewEMPLOYEE.Where(t => t.pID == balanceView.PersonId).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First()))
            {
                ret.Code = 21;
                ret.Text = "Diese Person hat keine Mitarbeiterlizenz. Daher können keine Buchungen dieser Person hinzugefügt oder geändert werden.";
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }

            // The account is found from the calculation and person pair, so the view's
            // CalculationId and PersonId must belong together or the request stops with code 10.
            tblCALC_ACCOUNT account = timecardDB.tblCALC_ACCOUNT.Where(t => t.refCalculation == balanceView.CalculationId && t.refPerson == balanceView.PersonId).FirstOrDefault();
            if (account == null)
            {
                ret.Code = 10;
                ret.Text = "Zugehöriges Kalkulationskonto nicht gefunden.";
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }

            // get the monthly closing date
            string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            // If the setting row exists but has no DateValue, the closing check below cannot be
            // done, so the request returns code 11.
            DateTime? dateCloseDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (!dateCloseDate.HasValue)
            {
                ret.Code = 11;
                ret.Text = "Das Datum vom Monatsabschluss kann nicht ermittelt werden.";
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }


            // check if the new balance is in a calculated period (already closed)
            if (balanceView.BalanceDate <= dateCloseDate)
            {
                ret.Code = 12;
                ret.Text = "Der manuelle Übertrag liegt liegt im Zeitraum der bereits abgeschlossen ist und kann daher nicht hinzugefügt oder geändert werden.";
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }



            // An Id that matches no record, such as 0, leads to a new balance being created
            // further down.
            tblCALC_ACC_BALANCE balance = timecardDB.tblCALC_ACC_BALANCE.Find(balanceView.Id);
            // This ownership check stops a request from editing a balance that sits on a different
            // account than the one resolved from person and calculation.
            if (balance != null && balance.refCalcAccount != account.Id)
            {
                ret.Code = 10;
                ret.Text = "Zugehöriges Kalkulationskonto nicht gefunden.";
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }
            // an existing balance in a calculated period (already closed) must not be changed or moved
            if (balance != null && balance.BalanceDate <= dateCloseDate)
            {
                ret.Code = 12;
                ret.Text = "Der manuelle Übertrag liegt liegt im Zeitraum der bereits abgeschlossen ist und kann daher nicht hinzugefügt oder geändert werden.";
                return Content(JsonConvert.SerializeObject(ret), "application/json");
            }
            if (balance == null)
            {

                addOperation = false;
                // A new record starts with value 0 and today's date, so for an add the "old" value
                // is 0 and oldDate is today.
                balance = new tblCALC_ACC_BALANCE()
                {
                    Value = 0.0f,
                    BalanceDate = DateTime.Today,
                    refCalcAccount = account.Id,
                };

                timecardDB.tblCALC_ACC_BALANCE.Add(balance);
            }

            // The old date is captured before it is overwritten; the notification and the
            // recalculation range both need it.
            oldDate = balance.BalanceDate;
            balance.BalanceDate = balanceView.BalanceDate;
            balance.Reason = balanceView.Reason;
            balance.AddToTotal = balanceView.AddToTotal;
            balance.ManualChange = true;
            balance.Created = DateTime.Now;
            // Every save, even an edit, stamps the current user and time as the creator.
            balance.refCreator = DbHelper.GetCurrentPersonId(timecardDB);

            // For accounts whose first linked absence has type 10, values are stored negated. A
            // user entry of 2.5 is stored as -2.5, and oldValue is negated back so the message
            // shows both values with the sign the user sees.
            if (IsHolidaysAccount(account.Id))
            {
                oldValue = -balance.Value;
                balance.Value = -balanceView.Value;
            }
            else
            {
                oldValue = balance.Value;
                balance.Value = balanceView.Value;
            }

            // ret.Code is read afterwards, so the notification is only built when the save left it
            // at 0.
            DbHelper.SaveChanges(timecardDB, ret, "Fehler beim Hinzufügen des Saldenübertrags", true);

            // After the save, Entity Framework has filled in the database Id of a newly added
            // record, which is returned to the client.
            ret.Id = balance.Id;

            if (ret.Code == 0)
            {
                int outputFormat = 0;
                string newTime = string.Empty, oldTime = string.Empty;

                float newValueCalculated = balanceView.Value;

                ltblCALC_EXT_ABSENCE eaView = account.tblCALCULATION.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                if (eaView != null){outputFormat = eaView.eOutputFormat;}

                // Format 2 prints the raw value with one decimal followed by "Tage". Any other
                // format, including the default 0 when no absence link exists, treats the value as
                // seconds.
                if (outputFormat == 2)
                {
                    newTime = newValueCalculated.ToString("0.0") + " Tage";
                    oldTime = oldValue.ToString("0.0") + " Tage";
                }
                else
                {
                    // The cast truncates the fraction. Example: -5430 becomes "-" with 5430
                    // seconds, which gives 1 hour and 1830 seconds left, so 30 minutes, rendered
                    // "-1:30 h". Leftover seconds are dropped, and minutes are padded to two
                    // digits.
                    Int32 newTimeSec = (Int32)newValueCalculated;
                    newTime = string.Empty;
                    if (newTimeSec < 0)
                    {
                        newTimeSec = -newTimeSec;
                        newTime = "-";
                    }
                    Int32 hours = newTimeSec / 3600;
                    newTimeSec = newTimeSec - 3600 * hours;
                    Int32 minutes = newTimeSec / 60;
                    newTime = newTime + string.Format("{0}:{1,2:00} h", hours, minutes);

                    Int32 oldTimeSec = (Int32)oldValue;
                    oldTime = string.Empty;
                    if (oldTimeSec < 0)
                    {
                        oldTimeSec = -oldTimeSec;
                        oldTime = "-";
                    }
                    hours = oldTimeSec / 3600;
                    oldTimeSec = oldTimeSec - 3600 * hours;
                    minutes = oldTimeSec / 60;
                    oldTime = oldTime + string.Format("{0}:{1,2:00} h", hours, minutes);
                }


                tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == balanceView.PersonId).FirstOrDefault();
                string personName = string.Empty;
                // The name prefix is inserted between first name and surname only when present;
                // Trim removes the leading space when there is no title.
                if (string.IsNullOrEmpty(person.NamePrefix))
                {
                    personName = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                }
                else
                {
                    personName = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
                }

                string msg = "Die folgende manuelle Korrektur für " + personName + " wurde " + (addOperation ? "geändert" : " hinzugefügt") + ":#BR##BR#";

                // Only edits show an "Alter Wert" line; an add lists just the new date,
                // calculation name and value.
                if (addOperation)
                {
                    msg = msg + "Alter Wert: " + oldDate.Date.ToString("dd.MM.yyyy") + " " + account.tblCALCULATION.Name + " " + oldTime + "#BR#" + "Neuer Wert: ";
                }

                msg = msg + balance.BalanceDate.Date.ToString("dd.MM.yyyy") + " " + account.tblCALCULATION.Name + " " + newTime + "#BR##BR#";

                if (!string.IsNullOrEmpty(balance.Reason)) { msg = msg + "Begründung: " + balance.Reason + "#BR##BR#"; }
                msg = msg + "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);

                // No notification is sent when the formatted value and the date are both
                // unchanged. Because formatting truncates to whole minutes, a change of a few
                // seconds also counts as unchanged.
                if ((newTime == oldTime) && (oldDate == balance.BalanceDate.Date))
                { }
                else
                {
                    // Notification code 21 is sent to the affected person, dated with the
                    // correction's new date.
                    timecardDB.uspAddNotification(21, balanceView.PersonId, balance.BalanceDate, msg, string.Empty);
                }
            }

            // recalulate for the period between the change before today
            DateTime recalcFrom = (addOperation && oldDate < balance.BalanceDate) ? oldDate : balance.BalanceDate;
            timecardDB.uspCalculateDailyBalance(balanceView.PersonId, recalcFrom.AddDays(-1), DateTime.Today, false);

            return Content(JsonConvert.SerializeObject(ret), "application/json");
        }

        /// <summary>
        /// checks if the given calculation account is of type holiday/overtime (possible negativ)
        /// </summary>
        /// <param name="calcAccountId"></param>
        /// <returns></returns>
        private bool IsHolidaysAccount(int calcAccountId)
        {
            // Returns false when the account is missing or has no absence link, so such accounts
            // keep their values unnegated.
            bool ret = false;

            // check if the absence is of type holiday account
            tblCALC_ACCOUNT calcAccount = timecardDB.tblCALC_ACCOUNT.Where(t => t.Id == calcAccountId).FirstOrDefault();
            if (calcAccount != null)
            {
                ltblCALC_EXT_ABSENCE eaView = calcAccount.tblCALCULATION.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                if (eaView != null)
                {
                    // Only the first linked absence is inspected; the account counts as negated
                    // storage when that absence's type is 10.
                    ret = (eaView.tblABSENCE.eType == 10);
                }
            }

            return ret;
        }

        /// <summary>
        /// deletes the given balance with the specified id
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="personID"></param>
        /// <returns></returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HR_BALANCE, Operations = Operation.DELETE)]
        public ActionResult DeleteCalculationAccountsBalance(Int32 ID, Int32 personID)
        {
            ErrorResultView view = new ErrorResultView() { Code = 0, Text = "Saldenübertrag wurde gelöscht." };

            // Same license rule as in the update action, with wording for deletion.
            if (!(timecardDB.viewEMPLOYEE.Where(t => t.pID == personID).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First()))
            {
                view.Code = 21;
                view.Text = "Diese Person hat keine Mitarbeiterlizenz. Daher können keine Buchungen dieser Person gelöscht werden.";
                return Content(JsonConvert.SerializeObject(view), "application/json");
            }

            // Filtering by the account's person as well as by Id means a balance belonging to
            // someone else is reported as not existing.
            tblCALC_ACC_BALANCE record = timecardDB.tblCALC_ACC_BALANCE.Where(t => t.Id == ID && t.tblCALC_ACCOUNT.refPerson == personID).FirstOrDefault();
            if (record == null)
            {
                view.Code = 10;
                // No early return here: the code falls through to the final serialisation with
                // code 10, and no recalculation runs.
                view.Text = "Zu löschender Kalkulationsübertrag existiert nicht mehr.";
            }
            else
            {

                // get the monthly closing date
                string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                DateTime? dateCloseDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
                if (!dateCloseDate.HasValue)
                {
                    view.Code = 11;
                    view.Text = "Das Datum vom Monatsabschluss kann nicht ermittelt werden.";
                    return Content(JsonConvert.SerializeObject(view), "application/json");
                }

                // check if the new balance is in a calculated period (already closed)
                if (record.BalanceDate <= dateCloseDate)
                {
                    view.Code = 12;
                    view.Text = "Der manuelle Übertrag liegt im Zeitraum der bereits abgeschlossen ist und kann daher nicht gelöscht werden.";
                    return Content(JsonConvert.SerializeObject(view), "application/json");
                }

                // Value, date, calculation name and output format are read before the delete is
                // saved so the notification can still be built afterwards.
                float oldValue = record.Value;
                DateTime oldDate = record.BalanceDate;
                string calcName = record.tblCALC_ACCOUNT.tblCALCULATION.Name;
                Int32 outputFormat = 0;
                ltblCALC_EXT_ABSENCE eaView = record.tblCALC_ACCOUNT.tblCALCULATION.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                if (eaView != null) { outputFormat = eaView.eOutputFormat; }

                // Marking the entry as Deleted removes the row on the following SaveChanges.
                timecardDB.Entry(record).State = EntityState.Deleted;
                DbHelper.SaveChanges(timecardDB, view, "Fehler beim Löschen des Saldenübertrags", true);

                if (view.Code == 0)
                {
                    string oldTime = string.Empty;

                    // Same formatting as in the update action. Here the stored value is used as
                    // is, without the holiday-account negation.
                    if (outputFormat == 2)
                    {
                        oldTime = oldValue.ToString("0.0") + " Tage";
                    }
                    else
                    {
                        Int32 oldTimeSec = (Int32)oldValue;
                        oldTime = string.Empty;
                        if (oldTimeSec < 0)
                        {
                            oldTimeSec = -oldTimeSec;
                            oldTime = "-";
                        }
                        Int32 hours = oldTimeSec / 3600;
                        oldTimeSec = oldTimeSec - 3600 * hours;
                        Int32 minutes = oldTimeSec / 60;
                        oldTime = oldTime + string.Format("{0}:{1,2:00} h", hours, minutes);
                    }


                    tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personID).FirstOrDefault();
                    string personName = string.Empty;
                    if (string.IsNullOrEmpty(person.NamePrefix))
                    {
                        personName = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                    }
                    else
                    {
                        personName = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
                    }

                    string msg = "Die folgende manuelle Korrektur für " + personName + " wurde gelöscht:#BR##BR#";
                    msg = msg + oldDate.Date.ToString("dd.MM.yyyy") + " " + calcName + " " + oldTime + "#BR##BR#";

                    msg = msg + "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);

                    // Dated with the deleted correction's date and sent with the same notification
                    // code 21 as edits.
                    timecardDB.uspAddNotification(21, personID, oldDate, msg, string.Empty);
                }


                // recalulate for the period between the change before today
                timecardDB.uspCalculateDailyBalance(personID, record.BalanceDate.AddDays(-1), DateTime.Today, false);
            }
            // Also reached for the not-found case, which returns code 10 without touching the
            // database.
            return Content(JsonConvert.SerializeObject(view), "application/json");
        }
        #endregion
    }
}
