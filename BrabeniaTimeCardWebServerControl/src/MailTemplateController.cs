/*
 * Serves the pages and JSON endpoints for editing e-mail templates and for browsing the outbox of
 * sent mails. Template texts live in tblMAIL_TEMPLATE as one row per template number, part
 * (subject, plain body or HTML body), locale ID and gender variant. GetMailtemplates lists the
 * template numbers, GetDetails loads all 24 text variants of one template, and Update writes them
 * back through UpdateText before a single save. GetMails and GetMailDetails read mail, receiver,
 * history and attachment tables and rebuild a readable preview by filling header, footer and logo
 * placeholders from special template rows.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Class-level filters apply to every action below; each action also carries its own
    /// TcUserAuthorizationFilter that names the function and the operation it needs.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class MailTemplateController : TcDbController
    {
        #region Index Page and initial data loading

        /// <summary>
        /// The editor page needs only Read rights on MailTemplateDevelopment; whether saving is
        /// allowed is worked out separately below and passed to the view.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.MailTemplateDevelopment, Operations = Operation.Read)]
        public ActionResult Index()
        {
            // ViewBag values are read by the view; the page title is kept in German like the other
            // user-facing texts in this controller.
            ViewBag.PageName = "E-Mail Vorlagen bearbeiten";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // The Webclient object is taken from session state under the key "Webclient"; the
            // as-cast yields null if the session holds some other type there.
            Webclient wc = HttpContext.Session["Webclient"] as Webclient;

            // Update rights are checked here so the view can offer editing only when the Update
            // action's own filter would also pass.
            ViewBag.IsUpdateAllowed = wc.IsFunctionAllowed(Function.MailTemplateDevelopment, Operation.Update);

            return View();
        }

        /// <summary>
        /// The outbox page is guarded by the MailHistory function rather than the template
        /// function, so a user can see sent mails without being able to edit templates.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.MailHistory, Operations = Operation.Read)]
        public ActionResult Outbox()
        {
            ViewBag.PageName = "Postausgang";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            return View();
        }

        /// <summary>
        /// Returns the list of template numbers with display names for a DevExtreme grid, shaped by
        /// the grid's load options.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MailTemplateDevelopment, Operations = Operation.Read)]
        public ActionResult GetMailtemplates(DataSourceLoadOptions loadOptions)
        {
            // Built in memory because the display names come from the switch below, which cannot
            // run inside the database query.
            List<MailTemplateView> mailTemplates = new List<MailTemplateView>();
            // Only template numbers that have at least one row in tblMAIL_TEMPLATE appear; each
            // number appears once because of Distinct, even though it has many rows, one per part,
            // language and gender.
            foreach (int t in timecardDB.tblMAIL_TEMPLATE.OrderBy(t => t.eMailTemplate).Select(t => t.eMailTemplate).Distinct())
            {
                MailTemplateView mag = new MailTemplateView() { MailTemplate = t };
                // Maps the stored integer to a German display name; a number that matches no case
                // keeps MailTemplateName at its default value.
                switch ((MailTemplate)t)
                {
                    case MailTemplate.NewAbsenceRequest:
                        mag.MailTemplateName = "Neuer Abwesenheitsantrag";
                        break;
                    case MailTemplate.NewModificationRequest:
                        mag.MailTemplateName = "Neuer Änderungsantrag";
                        break;
                    case MailTemplate.NewCancellationRequest:
                        mag.MailTemplateName = "Neuer Stornierungsantrag";
                        break;
                    case MailTemplate.DenialAbsenceRequest:
                        mag.MailTemplateName = "Ablehnung Abwesenheitsantrag";
                        break;
                    case MailTemplate.DenialModificationRequest:
                        mag.MailTemplateName = "Ablehnung Änderungsantrag";
                        break;
                    case MailTemplate.DenialCancellationRequest:
                        mag.MailTemplateName = "Ablehnung Stornierungsantrag";
                        break;
                    case MailTemplate.ApprovalAbsenceRequest:
                        mag.MailTemplateName = "Genehmigung Abwesenheitsantrag";
                        break;
                    case MailTemplate.ApprovalModificationRequest:
                        mag.MailTemplateName = "Genehmigung Änderungsantrag";
                        break;
                    case MailTemplate.ApprovalCancellationRequest:
                        mag.MailTemplateName = "Genehmigung Stornierungsantrag";
                        break;
                    case MailTemplate.InconsistentBooking:
                        mag.MailTemplateName = "Inkonsistente Buchung";
                        break;
                    case MailTemplate.NewAbsenceRequest_NextApprover:
                        mag.MailTemplateName = "Abwesenheitsantrag nächster Vorgesetzter";
                        break;
                    case MailTemplate.NewCorrectionRequest:
                        mag.MailTemplateName = "Neuer Korrekturantrag";
                        break;
                    case MailTemplate.ApprovalCorrectionRequest:
                        mag.MailTemplateName = "Genehmigung Korrekturantrag";
                        break;
                    case MailTemplate.DenialCorrectionRequest:
                        mag.MailTemplateName = "Ablehnung Korrekturantrag";
                        break;
                    case MailTemplate.NewCorrectionRequest_NextApprover:
                        mag.MailTemplateName = "Korrekturantrag nächster Vorgesetzter";
                        break;
                    case MailTemplate.Notification:
                        mag.MailTemplateName = "Benachrichtigung";
                        break;
                    case MailTemplate.CancellationAbsenceRequest:
                        mag.MailTemplateName = "Storno Abwesenheitsantrag";
                        break;
                    case MailTemplate.CancellationModificationRequest:
                        mag.MailTemplateName = "Storno Änderungsantrag";
                        break;
                    case MailTemplate.CancellationCancellationRequest:
                        mag.MailTemplateName = "Storno Stornierungsantrag";
                        break;
                    case MailTemplate.ModificationAbsenceRequest:
                        mag.MailTemplateName = "Änderung Abwesenheitsantrag";
                        break;
                    case MailTemplate.ModificationModificationRequest:
                        mag.MailTemplateName = "Änderung Änderungsantrag";
                        break;
                    case MailTemplate.ModificationCancellationRequest:
                        mag.MailTemplateName = "Änderung Stornierungsantrag";
                        break;
                    #region SickNote
                    // Sick-note templates, including the status variants of the insurance check,
                    // each get their own name so they can be told apart in the list.
                    case MailTemplate.NewSickNote: mag.MailTemplateName = "Neue Krankmeldung"; break;
                    case MailTemplate.ModifySickNote: mag.MailTemplateName = "Änderung Krankmeldung"; break;
                    case MailTemplate.CancelSickNote: mag.MailTemplateName = "Storno Krankmeldung"; break;
                    case MailTemplate.SsnCheckInsuranceNotPossible: mag.MailTemplateName = "Krankmeldung (eAU nicht möglich)"; break;
                    case MailTemplate.SsnCheckInsuranceRequestedTransmission: mag.MailTemplateName = "Krankmeldung (eAU angefragt)"; break;
                    case MailTemplate.SsnCheckInsuranceNoValidTransmission: mag.MailTemplateName = "Krankmeldung (eAU liegt nicht vor)"; break;
                    case MailTemplate.SsnCheckInsuranceValidTransmission: mag.MailTemplateName = "Krankmeldung (eAU erhalten)"; break;
                    case MailTemplate.SsnCheckManualCertificate: mag.MailTemplateName = "Krankmeldung (manuelle AU)"; break;
                    case MailTemplate.SsnCheckCertificateOverdue: mag.MailTemplateName = "Krankmeldung (AU überfällig)"; break;
                    case MailTemplate.SsnCheckCertificateHospitalPreliminary: mag.MailTemplateName = "Krankmeldung (Liegebescheinigung KH vorläufig)"; break;
                    case MailTemplate.SsnCheckCertificateHospitalActually: mag.MailTemplateName = "Krankmeldung (Liegebescheinigung KH tatsächlich)"; break;
                    case MailTemplate.SsnCheckCertificateRehaPreventionStayChange: mag.MailTemplateName = "Krankmeldung (Reha-/Vorsorgeaufenthalt)"; break;
                    case MailTemplate.SsnCheckCertificatePartiallyInpatientStayChange: mag.MailTemplateName = "Krankmeldung (Teilstationärer Aufenthalt)"; break;
                    case MailTemplate.SsnCheckCertificateRevisionByHealthInsurance: mag.MailTemplateName = "Krankmeldung (Bescheinigung in Prüfung durch Krankenkasse)"; break;
                    case MailTemplate.SsnCheckCertificateOtherCertificate: mag.MailTemplateName = "Krankmeldung (Andere Bescheinigung)"; break;
                    case MailTemplate.SsnCheckCertificateForwardedToOtherInsurance: mag.MailTemplateName = "Krankmeldung (Weiterleitung andere Krankenkasse)"; break;
                    #endregion SickNote
                    // Reminder, header, footer, logo and monthly-overview rows are listed like
                    // ordinary templates, so their texts are edited on the same page that
                    // GetMailDetails later reads them from.
                    case MailTemplate.Reminder: mag.MailTemplateName = "Erinnerung"; break;
                    case MailTemplate.HeaderLine: mag.MailTemplateName = "Kopfzeile"; break;
                    case MailTemplate.FooterLine: mag.MailTemplateName = "Fußzeile"; break;
                    case MailTemplate.Logo: mag.MailTemplateName = "Logo"; break;
                    case MailTemplate.MonthlyOverview: mag.MailTemplateName = "Monatsübersicht"; break;
                }
                // Every number is added, named or not, so no stored template is hidden from the
                // list.
                mailTemplates.Add(mag);
            }
            // DataSourceLoader.Load applies the grid's filtering, sorting and paging to the
            // in-memory list before it is serialized with Json.NET.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(mailTemplates, loadOptions)), "application/json");
        }

        /// <summary>
        /// Returns every text variant of one template, addressed by its template number, for the
        /// editor form.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MailTemplateDevelopment, Operations = Operation.Read)]
        public ActionResult GetDetails(int Id)
        {
            // One query per property: 3 parts (Subject, BodyText, BodyHtml) times 2 locale IDs
            // (1031 German, 1033 English) times 4 genders gives 24 lookups. A combination with no
            // row yields null through FirstOrDefault, so the form sees null for texts never saved.
            MailTemplateDetailsView mailTemplateDetails = new MailTemplateDetailsView
            {
                MailTemplate = Id,
                SubjectNeutralDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1031 && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault(),
                SubjectNeutralEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1033 && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault(),
                SubjectFemaleDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1031 && t.eMailGender == (int)MailGender.Female).Select(t => t.Text).FirstOrDefault(),
                SubjectFemaleEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1033 && t.eMailGender == (int)MailGender.Female).Select(t => t.Text).FirstOrDefault(),
                SubjectMaleDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1031 && t.eMailGender == (int)MailGender.Male).Select(t => t.Text).FirstOrDefault(),
                SubjectMaleEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1033 && t.eMailGender == (int)MailGender.Male).Select(t => t.Text).FirstOrDefault(),
                SubjectDiversDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1031 && t.eMailGender == (int)MailGender.Divers).Select(t => t.Text).FirstOrDefault(),
                SubjectDiversEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.Subject && t.LCID == 1033 && t.eMailGender == (int)MailGender.Divers).Select(t => t.Text).FirstOrDefault(),
                BodyTextNeutralDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1031 && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault(),
                BodyTextNeutralEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1033 && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault(),
                BodyTextFemaleDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1031 && t.eMailGender == (int)MailGender.Female).Select(t => t.Text).FirstOrDefault(),
                BodyTextFemaleEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1033 && t.eMailGender == (int)MailGender.Female).Select(t => t.Text).FirstOrDefault(),
                BodyTextMaleDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1031 && t.eMailGender == (int)MailGender.Male).Select(t => t.Text).FirstOrDefault(),
                BodyTextMaleEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1033 && t.eMailGender == (int)MailGender.Male).Select(t => t.Text).FirstOrDefault(),
                BodyTextDiversDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1031 && t.eMailGender == (int)MailGender.Divers).Select(t => t.Text).FirstOrDefault(),
                BodyTextDiversEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyText && t.LCID == 1033 && t.eMailGender == (int)MailGender.Divers).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlNeutralDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1031 && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlNeutralEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1033 && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlFemaleDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1031 && t.eMailGender == (int)MailGender.Female).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlFemaleEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1033 && t.eMailGender == (int)MailGender.Female).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlMaleDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1031 && t.eMailGender == (int)MailGender.Male).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlMaleEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1033 && t.eMailGender == (int)MailGender.Male).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlDiversDE = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1031 && t.eMailGender == (int)MailGender.Divers).Select(t => t.Text).FirstOrDefault(),
                BodyHtmlDiversEN = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)MailType.BodyHtml && t.LCID == 1033 && t.eMailGender == (int)MailGender.Divers).Select(t => t.Text).FirstOrDefault(),
            };

            // The view object is serialized by hand and returned as JSON content, matching the
            // format of the other endpoints here.
            return Content(JsonConvert.SerializeObject(mailTemplateDetails), "application/json");
        }
        #endregion Index Page and initial data loading

        #region Update

        //Adding MailTemplate
        private void UpdateText(string text, int Id, MailType type, MailGender gender, int LCID)
        {
            // Insert-or-update keyed by template number, part, locale ID and gender, the same four
            // fields GetDetails filters on, so a text saved here is the one that GetDetails reads
            // back.
            tblMAIL_TEMPLATE mail_text = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == Id && t.eMailType == (int)type && t.LCID == LCID && t.eMailGender == (int)gender).FirstOrDefault();
            // A missing combination gets a new row with all four key fields filled; it is only
            // written to the database when Update calls SaveChanges.
            if (mail_text == null)
            {
                mail_text = new tblMAIL_TEMPLATE() { eMailGender = (int)gender, LCID = LCID, eMailType = (int)type, eMailTemplate = Id };
                timecardDB.tblMAIL_TEMPLATE.Add(mail_text);
            }
            // Null and empty input are both stored as an empty string, so after any save the row
            // exists with non-null Text even when the editor left the field blank.
            mail_text.Text = string.IsNullOrEmpty(text) ? string.Empty : text;
            // Changed is set on every call, whether the text differs or not, so every one of the
            // 24 rows is flagged after a save.
            mail_text.Changed = true;
        }

        //Updating MailTemplate
        [HttpPost]
        [ValidateInput(false)]
        [TcUserAuthorizationFilter(Function = Function.MailTemplateDevelopment, Operations = Operation.Update)]
        public ActionResult Update(MailTemplateDetailsView mailTemplateDetails)
        {
            #region Subject
            // The result is preset to success (code 0); it is handed to DbHelper.SaveChanges with
            // a failure message, and whatever state it has afterwards is what the client receives.
            ErrorResultView error = new ErrorResultView() { Code = 0, Text = "E-Mail Vorlage aktualisiert" };
            // Each call uses a different combination of part, gender and locale, so a row added by
            // one call can never be the row another call looks up, and one request cannot create
            // duplicates.
            UpdateText(mailTemplateDetails.SubjectNeutralDE, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Neutral, 1031);
            UpdateText(mailTemplateDetails.SubjectNeutralEN, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Neutral, 1033);
            UpdateText(mailTemplateDetails.SubjectFemaleDE, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Female, 1031);
            UpdateText(mailTemplateDetails.SubjectFemaleEN, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Female, 1033);
            UpdateText(mailTemplateDetails.SubjectMaleDE, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Male, 1031);
            UpdateText(mailTemplateDetails.SubjectMaleEN, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Male, 1033);
            UpdateText(mailTemplateDetails.SubjectDiversDE, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Divers, 1031);
            UpdateText(mailTemplateDetails.SubjectDiversEN, mailTemplateDetails.MailTemplate, MailType.Subject, MailGender.Divers, 1033);
            #endregion Subject 
            #region BodyText
            // Plain-text bodies follow the same 2 × 4 pattern as the subjects.
            UpdateText(mailTemplateDetails.BodyTextNeutralDE, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Neutral, 1031);
            UpdateText(mailTemplateDetails.BodyTextNeutralEN, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Neutral, 1033);
            UpdateText(mailTemplateDetails.BodyTextFemaleDE, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Female, 1031);
            UpdateText(mailTemplateDetails.BodyTextFemaleEN, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Female, 1033);
            UpdateText(mailTemplateDetails.BodyTextMaleDE, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Male, 1031);
            UpdateText(mailTemplateDetails.BodyTextMaleEN, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Male, 1033);
            UpdateText(mailTemplateDetails.BodyTextDiversDE, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Divers, 1031);
            UpdateText(mailTemplateDetails.BodyTextDiversEN, mailTemplateDetails.MailTemplate, MailType.BodyText, MailGender.Divers, 1033);
            #endregion BodyText 
            #region HTML Text
            // HTML bodies arrive unescaped because ValidateInput(false) on this action turns off
            // ASP.NET request validation for the posted form, which would otherwise reject markup.
            UpdateText(mailTemplateDetails.BodyHtmlNeutralDE, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Neutral, 1031);
            UpdateText(mailTemplateDetails.BodyHtmlNeutralEN, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Neutral, 1033);
            UpdateText(mailTemplateDetails.BodyHtmlFemaleDE, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Female, 1031);
            UpdateText(mailTemplateDetails.BodyHtmlFemaleEN, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Female, 1033);
            UpdateText(mailTemplateDetails.BodyHtmlMaleDE, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Male, 1031);
            UpdateText(mailTemplateDetails.BodyHtmlMaleEN, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Male, 1033);
            UpdateText(mailTemplateDetails.BodyHtmlDiversDE, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Divers, 1031);
            UpdateText(mailTemplateDetails.BodyHtmlDiversEN, mailTemplateDetails.MailTemplate, MailType.BodyHtml, MailGender.Divers, 1033);
            #endregion HTML Text 

            // All 24 changes are saved together in one call, after every UpdateText has run.
            DbHelper.SaveChanges(timecardDB, error, "Fehler beim Aktualisieren der E-Mail Vorlage", true);
            // The same ErrorResultView is returned on success and on failure; the client tells
            // them apart by its code and text.
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }
        #endregion Update

        #region Mail History
        /// <summary>
        /// Lists sent mails from dayStart onward, one row per mail, with all receiver addresses
        /// joined into one string.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MailHistory, Operations = Operation.Read)]
        public ActionResult GetMails(DataSourceLoadOptions loadOptions, DateTime dayStart)
        {
            List<MailView> mails = new List<MailView>();
            // Only history entries in the Send state count, so created or failed mails are left
            // out; entries are grouped by the receiver's refMail so all receivers of one mail fall
            // into one group, newest mail number first.
            var list = timecardDB.ltblMAIL_HISTORY.Where(t => t.ActionTime >= dayStart && t.eMailState == (int)MailState.Send).Select(h => new { ActionTime = h.ActionTime, Adress = h.ltblMAIL_RECEIVER.Address, refMail = h.ltblMAIL_RECEIVER.refMail, subject = h.ltblMAIL_RECEIVER.tblMAIL.Subject })
                    .GroupBy(x => x.refMail).OrderByDescending(x => x.Key);
            // Created is the latest send time in the group, and Max on Subject picks a single
            // subject string from the group. The query is materialized with ToList before
            // String.Join, so the join runs in memory; a mail sent to receivers A and B gives
            // Receivers "A,B".
            mails = list.Select(m => new
            {
                Id = m.Key,
                Created = m.Max(x => x.ActionTime),
                Subject = m.Max(x => x.subject),
                Adress = m.Select(x => x.Adress)
            }).ToList().Select(g => new MailView() { Id = g.Id, Created = g.Created, Subject = g.Subject, Receivers = String.Join(",", g.Adress) }).ToList();
            // The grid's load options are applied to the finished in-memory list, so its sort may
            // replace the descending order set above.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(mails, loadOptions)), "application/json");
        }

        /// <summary>
        /// Builds the full preview of one stored mail: receivers with their delivery state,
        /// subject, plain text, HTML and attachments.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MailHistory, Operations = Operation.Read)]
        public ActionResult GetMailDetails(int Id)
        {
            // If no mail has this Id, this object is returned as is: only Id set, with Receiver
            // and Attachment null.
            MailDetailsView mailDetails = new MailDetailsView() { Id = Id, Receiver = null, Attachment = null };

            var mail = timecardDB.tblMAIL.Where(t => t.Id == Id).FirstOrDefault();
            if (mail != null)
            {
                // Receivers are numbered 1, 2, 3 … in the order the navigation collection yields
                // them; this number is the view's Id, not a database key.
                int counter = 1;
                List<MailReceiverView> receivers = new List<MailReceiverView>();
                foreach (ltblMAIL_RECEIVER receiver in mail.ltblMAIL_RECEIVER)
                {
                    string address = receiver.Address;
                    // The address is matched exactly against stored e-mail entries of the Mail
                    // address type; when one matches, the owning person's name is appended for
                    // display.
                    tblEMAIL email = timecardDB.tblEMAIL.Where(t => t.Email == address && t.eMailAddressType == (int)MailAddressType.Mail).FirstOrDefault();
                    if (email != null)
                    {
                        tblPERSON person = email.tblPERSON;
                        // The title is added only when present, e.g. title "Dr" gives "address (Dr
                        // First Last)", and no title gives "address (First Last)".
                        if (string.IsNullOrEmpty(person.Title))
                        {
                            address = address + " (" + person.Firstname + " " + person.Surname + ")";
                        }
                        else
                        {
                            address = address + " (" + person.Title + " " + person.Firstname + " " + person.Surname + ")";
                        }
                    }
                    // Sent stays null and Log empty unless a Send or SendingFailed history entry
                    // sets them below.
                    MailReceiverView mailReceiver = new MailReceiverView() { Id = counter, Sent = null, Log = string.Empty, Address = address };
                    counter++;
                    // History entries are applied in enumeration order, so if several entries
                    // share a state, the last one seen decides the shown time and log.
                    foreach (ltblMAIL_HISTORY history in receiver.ltblMAIL_HISTORY)
                    {
                        if (history.eMailState == (int)MailState.Created)
                        {
                            mailReceiver.Created = history.ActionTime;
                        }
                        else
                        {
                            // A successful send records its time and the description stored with
                            // it as the log.
                            if (history.eMailState == (int)MailState.Send)
                            {
                                mailReceiver.Sent = history.ActionTime;
                                mailReceiver.Log = string.IsNullOrEmpty(history.Description) ? string.Empty : history.Description;
                            }
                            else
                            {
                                // A failed send also fills Sent with the attempt time, and the log
                                // gets a German "could not send" prefix before the description, so
                                // the two cases differ only by the log text. Any other state is
                                // ignored.
                                if (history.eMailState == (int)MailState.SendingFailed)
                                {
                                    mailReceiver.Sent = history.ActionTime;
                                    mailReceiver.Log = "Versand nicht möglich " + (string.IsNullOrEmpty(history.Description) ? string.Empty : history.Description);
                                }
                            }
                        }
                    }
                    receivers.Add(mailReceiver);
                }
                // Subject is copied as stored; only the bodies get placeholder substitution.
                mailDetails.Subject = mail.Subject;

                // The plain body is filled from the BodyText rows of the header and footer
                // templates, neutral gender. The lookups do not filter by locale ID, so whichever
                // matching row the query returns first is used.
                string bodyPlain = mail.BodyPlain;
                if (bodyPlain.Contains("#HEADER#"))
                {
                    string header = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)MailTemplate.HeaderLine && t.eMailType == (int)MailType.BodyText && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault();
                    if (!string.IsNullOrEmpty(header))
                    {
                        bodyPlain = bodyPlain.Replace("#HEADER#", header);
                    }
                }
                // If the header or footer text is empty or missing, the placeholder is left in the
                // text rather than removed.
                if (bodyPlain.Contains("#FOOTER#"))
                {
                    string footer = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)MailTemplate.FooterLine && t.eMailType == (int)MailType.BodyText && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault();
                    if (!string.IsNullOrEmpty(footer))
                    {
                        bodyPlain = bodyPlain.Replace("#FOOTER#", footer);
                    }
                }
                // Both #CR# and #BR# become line breaks in the plain preview.
                mailDetails.Text = bodyPlain.Replace("#CR#", Environment.NewLine).Replace("#BR#", Environment.NewLine);

                // The HTML body is optional; when it is null or empty, Html is never set and the
                // client gets only the plain text.
                string bodyHtml = mail.BodyHtml;
                if (!string.IsNullOrEmpty(bodyHtml))
                {
                    // Same substitution as the plain body, but it reads the BodyHtml rows of the
                    // header and footer templates, so each format can carry its own markup.
                    if (bodyHtml.Contains("#HEADER#"))
                    {
                        string header = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)MailTemplate.HeaderLine && t.eMailType == (int)MailType.BodyHtml && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault();
                        if (!string.IsNullOrEmpty(header))
                        {
                            bodyHtml = bodyHtml.Replace("#HEADER#", header);
                        }
                    }
                    if (bodyHtml.Contains("#FOOTER#"))
                    {
                        string footer = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)MailTemplate.FooterLine && t.eMailType == (int)MailType.BodyHtml && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault();
                        if (!string.IsNullOrEmpty(footer))
                        {
                            bodyHtml = bodyHtml.Replace("#FOOTER#", footer);
                        }
                    }
                    // The logo placeholder becomes an inline data-URI image, so the preview needs
                    // no separate image request.
                    if (bodyHtml.Contains("#LOGO#"))
                    {
                        // Built-in fallback image as base64; it is used unless both custom logo
                        // rows below hold text, and it is always labelled as png.
                        string logo = @"iVBORw0KGgoAAAANSUhEUgAAAJEAAAAUCAYAAACNpd9IAAAAIGNIUk0AAHolAACAgwAA+f8AAIDpAAB1MAAA6mAAADqYAAAXb5JfxUYAAAAJcEhZcwAACxMAAAsTAQCanBgAAAAYdEVYdFNvZnR3YXJlAHBhaW50Lm5ldCA0LjEuMWMqnEsAAAtgSURBVGhDxZoLcBXVHcYTgiAtFQzCzd37IpmoSUhASMJLlPFVGfqyVdv4qLbS6SjFtojQaR0QLBApoNBqH6JjhdZScSwYoDIW7UDFYqtVa61WHZFqReRpQHldtr9v9+x1783eFybwzfxn7/5f5/XtOWfP3pJo1LrOsqzpPpkRjYanxWLWFxKJ/hUleYB/SzQanZGRI1PIaU3BvVQx8Xi8KhKJzESnuFHSeUB/NfpbyTmOW8e/EODfi9gfKZbreFSp2Fgs/CVTVma9UuLZw+HwpxRTVRUaoFyZPvTNpHjcGh0KhT7tJC8A/fv3703cBOLXUre/cF1DvilIDHPeNtK2cuIuJW4p1w3KgaxDFlKXC+nPU42rg+rq6p7Yvh+JhGcGideWIBtxsyjvYpOq5Ojm5n6HHm285XBb08IHptbPTz7ePH9Na8P89XcOWXCwran1wCNDazVoz0SjkSMZcjgSsQ5wfZ/CFlNoP5OzA7Cvz4jNJntx76YYyhzP/WFXb02VzgP3T0pP+R/idx6qgoikjiZuvxsbuRuVU5ZArgfdsnILfgchxwDF0OahQT6I+uZDrm9S1xYNmFNIMEohZQ2+zxKzG3mdmBe4f5U6buN+VywW+bHx7QCRA78f4PcuMdu5vsH9i14OZCu6na7d+iV90KC4fv36fQbbJuOTJvi+xlV9z9h2tLtiTSdNaZ8+ib5PLxmy4lBb0xFIlFzw7Zrk4SeGJ387fVDy4db65IFHm5IHVjW9owHlyYjYSBLZi+xDjhqdEWu994RmAntbum+wqLG4OwNLrovQqTzKcWaoFKjPY76YdxKJ0EBjygm3wx3iE5dOInT3eznzyJGKior+iiHHYE9v8u7h+hFXf99AKmsO7qmy/KBOYez/we8tzRh6GBsbG0+CeKcw4PXkm4f9eVzL3IiPge+ZxIkI+6jL/FisokkEF2mVQ0ThfiBFnC07uVS/jYR2R0oTiURf98FKF7WPnDxs0VvVZ5l2iTfWJ5WFFqxaONg++sRw+wiyeGKtc31wRr29evFgO7ke/ePNB1Ik4rqlrq6uB4WfXFk5IMT9V9A/J5ux/1CJM4HNIREN2EnDz6KSiSDBpqnbQaEkcvNGXkaixpwVBZJoH351QfXzBHdnQMmRIhF1n6OB0xJGPEtxWLPDB8a+H/sZiskEtl8gh2Kx2DlG1QH0xWlc0kjEQDYQtx15hXqMNOqcUB76soWfgYT24BI4sp+8s4wqK3qfUnHflCvPsO+/uc6+Z3Kt3Tqhxk5CotWtDfakr55u34f+vptq96eRyMSmoKeBztJUqs56tbq6/BRjSgG9NxO9zyA4T3E+FEgiTbl66o9Shz/ryTIugSiQRO3qRKPOCXKkSITMNmoPpdT7OvTOrITvPKNPQTMF+m34reG24L2du39ylh2Wvmi1UXcaiiFRj+6hJcvnNth7VzfZu9qa7UU3uDPR8pn19kPzGuw9bU32npVNaSR6y8SmoCcPm6ZU7FpaEh2WFmxdRCLrScr8jcmt8h8kLnBJFQolUVVVVR+jzgly+EjkLFlpwH465e0xPm1GnQJ9VYF9J7G/MqpCIHK2EseyGR1rdJ2KokjUI7RkGYTZ/lCj/R5yxw01DokemlVvL7ttkP3e79H/blhuEqnD0f/dtVtvM4hxY0pBHSg70qkk4rpRSyC/U0sqvrc3NpacZFzTcLxJpGURmzbyKu8Ro05BhCfuv9TpX9omGHVOEHMa/mx8rbXa+xh1p6IYEvXtW7HkhstOt386qdZeeH2NPdcsZ2uYhb55SbW9+Du19qKJNTmXs24M4gU0Sm8i6sx/BDUMfVctZ5u4LdM+hTowtTs63owik9F3WB66cjnj921G7UD9gO5en/17xpQG+u8W7LTTWqTlzaizAv8L8T8ai1nfMKpORzEk6l4WWrJqPhvotc32YcS/nK1c0ODqVzcd9JHI+h9T6LkSdOOReeiYjt2O0lmLyZ0GbN7GmreDyNeJvyRAvowMNyFFkUg6One0RxBEHXCp9H4UQiLsPBDhKzLqlqoj9TrbhKSRiDreg119MxZpwbYcvfZssm/xjgUy4b5qWyvw0Vvcesq+kvhextwB5J2tnLSlyqg6HcWQqFfv8NI7bqy1k5tG2Ec2jLDvnVxnJ58bZa/8yWB7zV1D7OTGESLRCykSGdHAeqJNoza1exFtHPXq2AH4eDNRZnyakENTvjODFEsiAf1lLgkc23ZyjDEmBwXORDnrSF2eNiEZJHL6wu/r5XkTUuhQNBe6keu71O2fqh/yNuXM4I1tkLGnQL5fI/tyEe2TohgSxePhCQNC4R0tn61sv+biqvYxQ+Pt14yvar9o5MD2i0cPbL92XOVTbbOHRPwkEmHUyIP6LR2/GbToVeQLJJCAn0cixWiPoHOmIFmO+zGTCJQxI01Bf0h2dzDcwzWhQBKpjkF1c4S4DSYkk0Q6iNQZkTf7qHy9PdUb93xgw+ycv6jd6i89mNp0t/oJg14kavfrOhvFkAiUneoczYQqJT37mGtPV6hxueNFMo9E2xikz3N/OeJf77fQqHMd5wDg4y1nu/AbR45RATIaOdOEHCuJSnRWg/8iN04+1vPkdU7TCySROu98X73S6hiPV9SZkDQSYdPnhvG0bwJlbDZ6nYyvy3f0EAA9DKOo+2py6MH9GTqnruhuR5fEnjpT62wUSaLCQDKHRFz9G2ttqq9H7z31b2RrGHZvJuqSjbWrTYOWhz+4sfKznnD3Hvq+lJdEx7qx9n+a6E6Z2ud45T8schtbMSgjfhW5mZUiI6Tg+jk3b/gKx6ML0NUkynzF7w5x5mBz9gDYHwvqLGzHm0SK16vwi8aPPNYDOqRDpyUnJ4k64xW/vLxcA6HvTLLrjfFqYyoKmuGJZwtgTdS9Pnhzv5V8K7nNuoX4JDjeJKJAp7Oecu3WAV49v2ZMKWA77iQS4vEBVfj82/iyV7HmctVHxS4nkaBvWdh2yE7fFPyNzw/6oYbY3ZBphlGVUe5d5NyLbZjRdSqOO4kEZiN9+tCHWXXoDs0CxuQA3QkhkUDnN+P3nvE3+XKT6FiWsyASAZ0uz/D53GP0HvJ+6qAfxhDLpj78LaPSSXdfdPo6/xp1yPvNMAA5yz0hJBI00Ph4A3QvqtTgokuRiEGNUMme2QR3Z2A7i0QC/tpH8EbjDWZuEukhCKqbhAE8GXcnjhz5SFSik2j8nP5DjjBTf9GYBPZO0Wls+MPmPhPdyLuUOGaz9Le8WCx8DiTS29vziURFLap8hCx1v7lZE00bsoJ2nhgS6emgUS+5ftZHzE4XGJOfRHrT2KXGZ5HdDKBzmNeZJBIYhEn4+16/s5IoXx13MYAXKYYceUkk0BejiHPOr4h52b9con8J3UuQ61r/LA2xKsl5p+qjfadRp0H1wP4KAsmsueQZqW+ZxiyUKidtH+vardeRbfk2+V1CIirwV9MB7xpVIKjscBUuX2QrjXf+/sDvdUZXgLgfFaPRinHci0TSTZPOA7o/SU+HbOa2IBIB7SV02uvk5PfP0flIZC1zy8orSWL1r0iR46yP9dFWJ1EwSolZqFjX11qhWU0GyFJHO/6I/n2u+lPa35BnudffSLaLQJ5vENx/Alj6cqA/o33AVUR/BtE/G/UXGemcP7vFYpG7qWfer/7u91C9gGR/MIoGBV9Fwqk06Hqjyga9rbXIV/+nicVizokxDdHfNhV/cy4RWfB11nj9mUr3iuPaLJ2HeDxyuVuG88aTd1/hgTy9iJuoWP0BDFUqllzjC61jPK5DtJIS9ylX/aypWl6cRFmggSH2RpPnJv8SpuWF22HUYRayinyruc7GbyjmQtrHsheN6LMTsYuIbUMgprXC5DyvsrIyJD/XPTfMEjw5X5sKR0nJ/wHeds8X8N6rXgAAAABJRU5ErkJggg==";
                        // The Logo template stores two things in different parts: its BodyText row
                        // holds the image format name and its BodyHtml row holds the base64 image
                        // data.
                        string mediaType = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)MailTemplate.Logo && t.eMailType == (int)MailType.BodyText && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault();
                        string customLogo = timecardDB.tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)MailTemplate.Logo && t.eMailType == (int)MailType.BodyHtml && t.eMailGender == (int)MailGender.Neutral).Select(t => t.Text).FirstOrDefault();
                        // The custom logo replaces the default only when both the format name and
                        // the image data are non-empty; if either is missing, the built-in image
                        // is used.
                        if (!string.IsNullOrEmpty(mediaType) && !string.IsNullOrEmpty(customLogo))
                        {
                            // The format is compared without regard to case: "jpg", "JPG" or
                            // "jpeg" give "jpeg", and any other value, for example "gif", is
                            // labelled "png".
                            if (mediaType.ToUpper() == "JPEG" || mediaType.ToUpper() == "JPG")
                            {
                                mediaType = "jpeg";
                            }
                            else
                            {
                                mediaType = "png";
                            }
                            logo = customLogo;
                        }
                        else
                        {
                            mediaType = "png";
                        }
                        // The image is written as "data:image/<type>;base64, <data>" inside the
                        // img tag, and every #LOGO# in the body is replaced by it.
                        string logoImg = "<img src='data:image/" + mediaType + ";base64, " + logo + "'>";
                        bodyHtml = bodyHtml.Replace("#LOGO#", logoImg);
                    }
                    // In HTML, #BR# becomes a real <br/> tag while #CR# only adds a newline, which
                    // the browser shows as whitespace; the result is wrapped in a body element for
                    // display.
                    mailDetails.Html = "<body>" + bodyHtml.Replace("#CR#", Environment.NewLine).Replace("#BR#", "<br/>") + "</body>";
                }
                // Receivers are set after the body work, still inside the found-mail branch, so a
                // missing mail keeps Receiver null instead of an empty array.
                mailDetails.Receiver = receivers.ToArray();

                // An existing mail always gets an attachment array, empty when there are no
                // attachments, which tells the client "found, but nothing attached" apart from
                // "mail not found".
                List<MailAttachmentView> attachments = new List<MailAttachmentView>();
                foreach (ltblMAIL_ATTACHMENT attachment in mail.ltblMAIL_ATTACHMENT)
                {
                    // The MIME type is put together from its two stored halves, e.g. "application"
                    // and "pdf" give "application/pdf"; the content is passed through unchanged.
                    MailAttachmentView attachmentView = new MailAttachmentView() { Id = attachment.Id, Type = attachment.MediaType + "/" + attachment.MediaSubtype, FileName = attachment.FileName, Content = attachment.Content };
                    attachments.Add(attachmentView);
                }
                mailDetails.Attachment = attachments.ToArray();
            }
            // The same JSON shape is returned whether or not the mail was found; the client can
            // tell the cases apart by the null Receiver and Attachment.
            return Content(JsonConvert.SerializeObject(mailDetails), "application/json");
        }
        #endregion Mail History
    }
}
