/*
 * Builds monthly balance reports for a chosen set of employees. It either merges them into one PDF
 * returned as Base64 text, or renders one PDF per person and calculation and queues each as an
 * e-mail record in the database. The action narrows the persons the current web client may see to
 * the requested ids and builds display rows for them. It then sorts those rows and walks them,
 * working out each person's report start day, calculation and balance before filling a stored
 * report layout. The thread culture is switched per person to that person's region language, so it
 * has to be restored before every return. Queued mails are only added to the context and are
 * persisted by the single save call at the end of the mail path.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Timerecording = Brabenia.TimeCard.Timerecording.Timerecording;
    using General = Brabenia.TimeCard.General.General;

    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// The date is reduced to its month, sort picks the list order (1 to 4), format 1 returns
        /// one combined PDF and format 2 queues e-mails. The ids argument is a bracketed,
        /// comma-separated list of person ids.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.rolesAccessControl, Operations = Operation.list, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.calculationTemplates, Operations = Operation.list, Order = 1)]
        [HttpPost]
        public async Task<ActionResult> MonthReportAll(string date, int sort, int format, string ids)
        {
            ActionResult result;
            // save is both the JSON reply of the mail path and its counter: Id starts at 0 and is
            // raised once per queued mail.
            var save = new ErrorResultView { Code = 0, Text = Timerecording.EMailsSent, Id = 0 };
            ViewBag.PageName = Timerecording.MonthlyOverviewAll;

            // Both cultures are captured here because the per-person loop overwrites them, and
            // every exit path puts them back.
            var culture = Thread.CurrentThread.CurrentCulture;
            var culture2 = Thread.CurrentThread.CurrentUICulture;

            var webclient = HttpContext.Session["Webclient"] as Webclient;
            // The update and procedure rights on access control decide which persons' balances
            // this client may read, and the helper turns them into the allowed id list.
            var canReadBalance = webclient.IsFunctionAllowed(Function.rolesAccessControl, Operation.update);
            var canReadAllBalance = webclient.IsFunctionAllowed(Function.rolesAccessControl, Operation.procedure);
            var personIds = DbHelper.GetAllowedPersons(timecardDB, canReadBalance, canReadAllBalance, false);

            // The brackets are stripped and the rest is split, e.g. "[3,7,x]" becomes "3", "7" and
            // "x". The value "x" fails TryParse and is dropped, and 7 is dropped unless it is an
            // allowed id.
            var key = (ids ?? string.Empty).Trim(new char[] { '[', ']' });
            var idArray = key.Split(',');
            if (idArray.Length > 0)
            {
                var idList = new List<int>();
                for (var i = 0; i < idArray.Length; i++)
                {
                    var id = 0;
                    if (int.TryParse(idArray[i], out id))
                    {
                        if (personIds.Contains(id))
                            idList.Add(id);
                    }
                }
                // Only a non-empty selection replaces the allowed list. Null, empty or fully
                // rejected ids therefore report on every allowed person, e.g. allowed {3,5} with
                // ids "[9]" keeps {3,5}.
                if (idList.Count > 0)
                    personIds = idList;
            }

            var fullName = string.Empty;
            var department = string.Empty;
            var date1 = DateTime.Today;
            // DateTime.Parse uses the current culture and throws on an unparsable string, while a
            // null date falls back to today.
            if (date != null)
                date1 = DateTime.Parse(date);
            // The date is normalised to the first of its month, e.g. a date on the 17th becomes
            // the 1st. The month caption is formatted in the request culture until a person's own
            // culture replaces it.
            date1 = new DateTime(date1.Year, date1.Month, 1);
            var month = date1.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

            // xrAll only collects pages in format 1 and ends up as the single combined PDF.
            var xrAll = new XtraReport();
            var personList = new List<PersonView>();
            // The first pass builds lightweight rows used only for sorting. It skips unknown
            // persons, persons without an employee record, and employees whose termination date
            // lies before today.
            foreach (var personId in personIds)
            {
                var person = timecardDB.tblPERSON.AsNoTracking().Where(t => t.Id == personId).FirstOrDefault();
                if (person == null)
                    continue;

                var employee = person.tblEMPLOYEE.FirstOrDefault();
                if (employee == null)
                    continue;

                if (employee.DateOfTermination != null && employee.DateOfTermination < DateTime.Today)
                    continue;

                // The department used for sorting is the one valid today, not the one in the
                // report month.
                DbHelper.GetDepartment(timecardDB, person.Id, DateTime.Today, out string dept);
                var personView = new PersonView 
                {
                    Id = person.Id,
                    PersonNo = person.PersonalNo ?? -1,
                    PersonNoString = DbHelper.GetPersonalNoString(timecardDB, personId),
                    Firstname = person.Firstname,
                    Lastname = person.Surname,
                    Department = dept,
                    ParentId = 0
                };
                personList.Add(personView);
            }
            // Sort 2 orders by personal number, 3 by department then name, 4 by department then
            // number, and 1 or any other value by last and first name. A missing personal number
            // is stored as -1, so such persons sort first under 2 and 4.
            switch (sort)
            {
                case 2:
                    personList = (from t in personList orderby t.PersonNo select t).ToList();
                    break;
                case 3:
                    personList = (from t in personList orderby t.Department, t.Lastname, t.Firstname select t).ToList();
                    break;
                case 4:
                    personList = (from t in personList orderby t.Department, t.PersonNo select t).ToList();
                    break;
                case 1:
                default:
                    personList = (from t in personList orderby t.Lastname, t.Firstname select t).ToList();
                    break;
            }
            
            foreach (var personView in personList)
            {
                // The second pass reloads each person with tracking and repeats the employee check
                // before doing the heavy report work.
                var person = timecardDB.tblPERSON.Where(t => t.Id == personView.Id).FirstOrDefault();
                if (person == null)
                    continue;

                if (!personIds.Contains(person.Id))
                    continue;

                var employee = person.tblEMPLOYEE.FirstOrDefault();
                if (employee == null)
                    continue;

                // The report normally starts on the 1st. If the person has a profile with a
                // schedule, the day comes from the schedule's first integer value instead, and a
                // missing value or one of zero or less becomes 1. For example, a value of 15
                // starts the report on the 15th. A day past the month's end makes the DateTime
                // constructor throw.
                var date2 = date1;
                var trecProfileDb = DbHelper.GetTRecProfile(timecardDB, person, date2);
                if (trecProfileDb != null)
                {
                    var scheduleDb = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfileDb.Id, date2, 7);
                    if (scheduleDb != null)
                    {
                        var scheduleDay = scheduleDb.ltblSCHEDULE_INT.Select(t => t.Value).DefaultIfEmpty(1).FirstOrDefault();
                        if (scheduleDay <= 0)
                            scheduleDay = 1;
                        date2 = new DateTime(date1.Year, date1.Month, scheduleDay);
                    }
                }

                // Unlike the first pass, termination is compared with the computed start day, so
                // someone leaving on the 10th is skipped when the start day is the 15th.
                if (employee.DateOfTermination != null && (DateTime)employee.DateOfTermination < date2)
                    continue;

                // The calculation lookup date is clamped so it never lies before the employee's
                // recording begin.
                var dayReport = date2;
                if (dayReport < employee.RecordingBegin)
                    dayReport = employee.RecordingBegin;

                // Only persons whose calculation template id is positive produce any report or
                // mail.
                var calculations = GetCalculationOfPerson(person.Id, dayReport, out int calculationTemplateId, out string calculationTemplateName);
                if (calculationTemplateId > 0)
                {
                    // Trim removes the leading space left by an empty title, e.g. a null title
                    // with two names gives just "First Last". A name prefix is placed between
                    // first name and surname.
                    if (string.IsNullOrEmpty(person.NamePrefix))
                        fullName = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                    else
                        fullName = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();

                    // The report header shows the department valid on the start day, which can
                    // differ from the sorting department.
                    DbHelper.GetDepartment(timecardDB, person.Id, date2, out department);

                    // The print date uses a fixed pattern, so it does not follow the culture
                    // switch below.
                    var dat = DateTime.Today.ToString("dd.MM.yyyy");
                    // LCID 1033 selects English and every other value, including 1031, selects
                    // German. The culture stays on the thread for the rest of this person and
                    // beyond, until the next person with a template replaces it or a return
                    // restores it.
                    var lcid = person.tblREGION.LCID;
                    var cult = "de";
                    if (lcid == 1031) cult = "de";
                    if (lcid == 1033) cult = "en";
                    var culture3 = new CultureInfo(cult);
                    Thread.CurrentThread.CurrentCulture = culture3;
                    Thread.CurrentThread.CurrentUICulture = culture3;
                    month = date1.ToString("MMMM yyyy", culture3);

                    // The flag is true only when every calculation is a system account, which also
                    // holds for an empty list.
                    var isSystemAccount = false;
                    if (calculations.Count(c => c.IsSystemAccount) == calculations.Count)
                        isSystemAccount = true;
                    var hasSystemConfig = webclient.IsFunctionAllowed(Function.globalReports, Operation.list);

                    foreach (var calculationView in calculations)
                    {
                        // A calculation is rendered when it is not a system account, or when all
                        // are system accounts and the client may list global reports. With a mix
                        // of both, only the non-system ones are rendered.
                        if ((isSystemAccount && hasSystemConfig) || !calculationView.IsSystemAccount)
                        {
                            var xr = new XtraReport();

                            // The layout is looked up by name for every calculation. If it is
                            // missing, the request ends with the missing-report view and mails
                            // queued so far are never saved.
                            var report = timecardDB.tblREPORT_XTRA_STORAGE.Where(t => t.Name == "SystemMonthOverview").FirstOrDefault();
                            if (report != null)
                            {
                                // The template is stored as XML text, so it is turned into UTF-8
                                // bytes for LoadLayoutFromXml.
                                Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(report.ReportTemplate));
                                xr.LoadLayoutFromXml(stream, true);

                                // These column settings drive the Show parameters set further
                                // down.
                                var properties = GetMonthOverviewColumns();

                                #region report-balance
                                // The balance calculation is timed and written to the debug log
                                // with name and month.
                                Stopwatch stopWatch = new Stopwatch();
                                stopWatch.Start();

                                var balanceView = GetBalanceMonth(person.Id, date2, calculationView.Id);

                                stopWatch.Stop();
                                var watch = stopWatch.ElapsedMilliseconds;
                                log.Debug("Monatsbericht " + fullName + " " + month + " " + watch.ToString() + " ms");

                                // The daily rows and the summary rows become two tables named
                                // Daily and Summary in one DataSet, which is the report's data
                                // source.
                                DataTable dtBalanceDaily = ConvertToDataTable(balanceView.DailyList);
                                dtBalanceDaily.TableName = "Daily";
                                DataTable dtBalanceSummary = ConvertToDataTable(balanceView.SummaryList);
                                dtBalanceSummary.TableName = "Summary";
                                DataSet ds = new DataSet();
                                ds.Tables.Add(dtBalanceDaily);
                                ds.Tables.Add(dtBalanceSummary);

                                xr.DataSource = ds;
                                // The name parameter appends the calculation's name in
                                // parentheses, so persons with several calculations get
                                // distinguishable reports.
                                xr.Parameters["Name"].Value = fullName + " (" + timecardDB.tblCALCULATION.AsNoTracking().Where(t => t.Id == calculationView.Id).Select(t => t.Name).FirstOrDefault() + ")";
                                xr.Parameters["Month"].Value = month;
                                xr.Parameters["Department"].Value = department;
                                xr.Parameters["PersonalNo"].Value = DbHelper.GetPersonalNoString(timecardDB, person.Id);
                                xr.Parameters["PrintDate"].Value = dat;

                                // Captions and headers come from the text classes, read here while
                                // this person's culture is active.
                                xr.Parameters["MonthlyOverviewFor"].Value = Timerecording.MonthlyOverviewFor;
                                xr.Parameters["DepartmentText"].Value = General.Department;
                                xr.Parameters["PersonalNoText"].Value = General.PersonalNoShort;
                                xr.Parameters["BalanceOverviewText"].Value = Timerecording.BalanceOverview;
                                xr.Parameters["DateText"].Value = General.Date;

                                xr.Parameters["HeaderComingStamped"].Value = Timerecording.HeaderComingStamped;
                                xr.Parameters["HeaderComingRounded"].Value = Timerecording.HeaderComingRounded;
                                xr.Parameters["HeaderComingEvaluated"].Value = Timerecording.HeaderComingEvaluated;

                                xr.Parameters["HeaderGoingStamped"].Value = Timerecording.HeaderGoingStamped;
                                xr.Parameters["HeaderGoingRounded"].Value = Timerecording.HeaderGoingRounded;
                                xr.Parameters["HeaderGoingEvaluated"].Value = Timerecording.HeaderGoingEvaluated;

                                xr.Parameters["HeaderAbsence"].Value = Timerecording.HeaderAbsence;
                                xr.Parameters["HeaderTRProfile"].Value = Timerecording.HeaderWorkingTimeProfile;
                                xr.Parameters["HeaderBreak"].Value = Timerecording.HeaderBreak;
                                xr.Parameters["HeaderTargetTime"].Value = Timerecording.HeaderTargetTime;
                                xr.Parameters["HeaderPresent"].Value = Timerecording.HeaderWorkingTime;
                                xr.Parameters["HeaderFlexitimeDay"].Value = Timerecording.HeaderFlexitimeDay;
                                xr.Parameters["HeaderTimeAdd"].Value = Timerecording.HeaderSurcharge;
                                xr.Parameters["HeaderFlexitimeAdd"].Value = Timerecording.HeaderFlexitimeCorr;
                                xr.Parameters["HeaderFlexitimeMonth"].Value = Timerecording.HeaderFlexitimeMonth;
                                xr.Parameters["HeaderFlexitimeTotal"].Value = Timerecording.HeaderFlexitimeTotal;

                                // The Show parameters copy the column settings one to one, except
                                // the absence and profile pairs below.
                                xr.Parameters["ShowCOBooking"].Value = properties.ShowCOBooking;
                                xr.Parameters["ShowCORounded"].Value = properties.ShowCORounded;
                                xr.Parameters["ShowCOEvaluated"].Value = properties.ShowCOEvaluated;

                                xr.Parameters["ShowGOBooking"].Value = properties.ShowGOBooking;
                                xr.Parameters["ShowGORounded"].Value = properties.ShowGORounded;
                                xr.Parameters["ShowGOEvaluated"].Value = properties.ShowGOEvaluated;

                                // The absence and profile columns each come in two variants chosen
                                // by IsAbsenceColumnWide. When a column is shown, exactly one of its
                                // two flags is true.
                                xr.Parameters["ShowAbsence1"].Value = properties.ShowAbsence && !IsAbsenceColumnWide(properties);
                                xr.Parameters["ShowAbsence2"].Value = properties.ShowAbsence && IsAbsenceColumnWide(properties);
                                xr.Parameters["ShowTRProfile1"].Value = properties.ShowTRProfile && !IsAbsenceColumnWide(properties);
                                xr.Parameters["ShowTRProfile2"].Value = properties.ShowTRProfile && IsAbsenceColumnWide(properties);
                                xr.Parameters["ShowBreak"].Value = properties.ShowBreak;
                                xr.Parameters["ShowTargetTime"].Value = properties.ShowTargetTime;
                                xr.Parameters["ShowPresent"].Value = properties.ShowPresent;
                                xr.Parameters["ShowFlexitimeDay"].Value = properties.ShowFlexitimeDay;
                                xr.Parameters["ShowTimeAdd"].Value = properties.ShowTimeAdd;
                                xr.Parameters["ShowFlexitimeAdd"].Value = properties.ShowFlexitimeAdd;
                                xr.Parameters["ShowFlexitimeMonth"].Value = properties.ShowFlexitimeMonth;
                                xr.Parameters["ShowFlexitimeTotal"].Value = properties.ShowFlexitimeTotal;
                                #endregion report-balance

                                // The document must be created here, because the page copies below
                                // use its generated pages.
                                xr.CreateDocument();

                                // Format 1 appends the pages to the combined report. Format 2
                                // exports them on their own. Any other format renders the pages
                                // but neither keeps nor mails them.
                                if (format == 1)
                                {
                                    xrAll.Pages.AddRange(xr.Pages);
                                }
                                else if (format == 2)
                                {
                                    // A fresh report wraps just this calculation's pages so they
                                    // can be exported as a PDF of their own.
                                    var report2 = new XtraReport();
                                    report2.Pages.AddRange(xr.Pages);
                                    var filecontent = string.Empty;

                                    using (var pdfStream = new System.IO.MemoryStream())
                                    {
                                        #region Export PDF
                                        PdfExportOptions opt = new PdfExportOptions();
                                        opt.DocumentOptions.Application = "Example Vendor timeCard";
                                        opt.DocumentOptions.Author = DbHelper.GetCurrentPersonName(timecardDB);
                                        opt.DocumentOptions.Keywords = Timerecording.PDFKeywords;
                                        opt.DocumentOptions.Producer = "Example Vendor timeCard";
                                        opt.DocumentOptions.Subject = Timerecording.MonthlyOverview;
                                        opt.DocumentOptions.Title = Timerecording.MonthlyOverview + " " + month + " " + fullName;
                                        // Both exports use PDF/A-3a with the same metadata except
                                        // the title, which here names month and person.
                                        opt.PdfACompatibility = PdfACompatibility.PdfA3a;

                                        // Exportieren
                                        report2.ExportToPdf(pdfStream, opt);
                                        // The PDF bytes are stored Base64-encoded as the
                                        // attachment content.
                                        filecontent = Convert.ToBase64String(pdfStream.ToArray());
                                        #endregion Export PDF

                                        #region Send Mail
                                        // Only an address of type 1 is used. Without one, the PDF
                                        // is built but no mail is queued and the counter stays
                                        // unchanged.
                                        var emailAddress = person.tblEMAIL.Where(t => t.eMailAddressType == 1).FirstOrDefault();
                                        // Sex 0, 1 and 2 select diverse, male and female wording,
                                        // while null or any other value keeps neutral wording.
                                        var sex = MailGender.Neutral;
                                        if (person.Sex != null)
                                        {
                                            if (person.Sex == 0)
                                                sex = MailGender.Diverse;
                                            else if (person.Sex == 1)
                                                sex = MailGender.Male;
                                            else if (person.Sex == 2)
                                                sex = MailGender.Female;
                                        }
                                        if (emailAddress != null)
                                        {
                                            // Both bodies are intro, monthly-overview text and
                                            // outro templates chosen by language and gender, and
                                            // only the HTML version is wrapped in body tags.
                                            var bodyHtml = "<body>" + GetMailText(MailTemplate.Intro, MailType.Html, lcid, sex) + GetMailText(MailTemplate.MonthlyOverview, MailType.Html, lcid, sex) + GetMailText(MailTemplate.Outro, MailType.Html, lcid, sex) + "</body>";
                                            var bodyText = GetMailText(MailTemplate.Intro, MailType.Text, lcid, sex) + GetMailText(MailTemplate.MonthlyOverview, MailType.Text, lcid, sex) + GetMailText(MailTemplate.Outro, MailType.Text, lcid, sex);
                                            var subject = GetMailText(MailTemplate.MonthlyOverview, MailType.Subject, lcid, sex);

                                            // The placeholders #NAME#, #MONTH# and #CR# are filled
                                            // the same way in HTML, plain text and subject.
                                            bodyHtml = bodyHtml.Replace("#NAME#", fullName).Replace("#MONTH#", month).Replace("#CR#", Environment.NewLine);
                                            bodyText = bodyText.Replace("#NAME#", fullName).Replace("#MONTH#", month).Replace("#CR#", Environment.NewLine);
                                            subject = subject.Replace("#NAME#", fullName).Replace("#MONTH#", month).Replace("#CR#", Environment.NewLine);

                                            // A mail is built with one receiver, one history entry
                                            // with state 0 and the current time, and one PDF
                                            // attachment.
                                            var tblmail = new tblMAIL { Subject = subject, BodyPlain = bodyText, BodyHtml = bodyHtml };
                                            var ltblmail_receiver = new ltblMAIL_RECEIVER { Address = emailAddress.Email };
                                            tblmail.ltblMAIL_RECEIVER.Add(ltblmail_receiver);
                                            var ltblmail_history = new ltblMAIL_HISTORY { eMailState = 0, ActionTime = DateTime.Now };
                                            ltblmail_receiver.ltblMAIL_HISTORY.Add(ltblmail_history);

                                            ltblMAIL_ATTACHMENT ltblmail_attachment = new ltblMAIL_ATTACHMENT() { FileName = Timerecording.MonthlyOverview + " " + month + " " + fullName + ".pdf", Content = filecontent, MediaType = "application", MediaSubtype = "pdf" };
                                            tblmail.ltblMAIL_ATTACHMENT.Add(ltblmail_attachment);

                                            // The mail graph is only added to the context here,
                                            // and it is written later by the save call.
                                            timecardDB.tblMAIL.Add(tblmail);
                                            save.Id++;
                                        }
                                        #endregion Send Mail
                                    }
                                }
                            }
                            else
                            {
                                Thread.CurrentThread.CurrentCulture = culture;
                                Thread.CurrentThread.CurrentUICulture = culture2;
                                return View("MonthReportMissing");
                            }
                        }
                    }
                }
            }

            // In format 1 the combined report is exported once and returned as Base64 text instead
            // of a file.
            if (format == 1)
            {
                using (var stream = new System.IO.MemoryStream())
                {
                    #region Export PDF
                    PdfExportOptions opt = new PdfExportOptions();
                    opt.DocumentOptions.Application = "Example Vendor timeCard";
                    opt.DocumentOptions.Author = DbHelper.GetCurrentPersonName(timecardDB);
                    opt.DocumentOptions.Keywords = Timerecording.PDFKeywords;
                    opt.DocumentOptions.Producer = "Example Vendor timeCard";
                    opt.DocumentOptions.Subject = Timerecording.MonthlyOverview;
                    opt.DocumentOptions.Title = Timerecording.MonthlyOverviewAll;
                    opt.PdfACompatibility = PdfACompatibility.PdfA3a;

                    // Exportieren
                    xrAll.ExportToPdf(stream, opt);
                    var filecontent = Convert.ToBase64String(stream.ToArray());

                    // The request cultures are restored before returning, since the thread still
                    // holds the last person's culture.
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture2;

                    var content = new ContentResult { Content = filecontent };
                    return content;

                    #endregion Export PDF
                }
            }
            else
            {
                // The mail path also restores the cultures before saving and building the reply.
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture2;

                // All queued mails are saved in one call, which receives save and the send-error
                // text.
                DbHelper.SaveChanges(timecardDB, save, Timerecording.EMailSendError, true);
                // Exactly one mail gets the singular text. Any other count, including zero,
                // replaces "#" in the plural text, e.g. 3 mails give the text with "3".
                if (save.Id == 1)
                    save.Text = Timerecording.EMailsSent1;
                else
                    save.Text = Timerecording.EMailsSent.Replace("#", save.Id.ToString());

                // The reply is save serialised as JSON, carrying code, message and mail count.
                result = Content(JsonConvert.SerializeObject(save), "application/json");
                return result;
            }
        }
    }
}
