/*
 * Serves the configuration pages and JSON endpoints for an Exchange sync auto-responder. Global
 * defaults are key/value rows in tblSETTINGS, whose key names come from the first row of
 * viewSettingsKeyname; per-person overrides are rows in tblAUTO_RESPONDER. The two page actions
 * fill ViewBag and return a view, while the four data actions each delegate to a private Internal
 * method. Each Internal method takes the Webclient from the session, opens an agent context and
 * repeats the rights check. The save methods report their outcome as an ErrorResultView, with Code
 * 0 for success and 12 for any failure.
 */
using System.Web.Mvc;
using Common.Logging;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using Brabenia.TimeCard.WebServer.Filter;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Both attributes apply to every action of the controller; the base class TcDbController
    /// supplies the timecardDB context used by FillSharedViewBags and the per-person methods.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ExchSyncAutoResponderController : TcDbController
    {

        /// <summary>
        /// Der Inhalt dieser Methode wird von der Erzeugung der ViewBag Ausgabe der Applikation benötigt. 
        /// Der existierende Inhalt dieser Methode sollte beibehalten werden.
        /// </summary>
        private void FillSharedViewBags()
        {
            // Both page actions call this before returning their view, so the name and id of the
            // signed-in person read through timecardDB are present in ViewBag.
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.PersonId = DbHelper.GetCurrentPersonId(timecardDB);
        }

        /// <summary>
        /// Grundeinstellungen vom Exch Autoresponder View HTML holen
        /// </summary>
        /// <returns></returns>
        public ActionResult BasicSettings()
        {
            // PageName holds HTML markup for an info icon with id 'info-auto-responder' next to
            // the title, not plain text.
            ViewBag.PageName = "ExchangeSync Autoresponder Grundeinstellungen <i id='info-auto-responder' class='fas fa-info-circle'></i>";
            this.FillSharedViewBags();

            // A Webclient object must be stored in the session under "Webclient"; every rights
            // check in this controller goes through it.
            Webclient Webclient = HttpContext.Session["Webclient"] as Webclient;

            // Only the Write right sets IsUpdateAllowed to true; a user with just the Read right
            // gets false.
            if (Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Write))
            { 
                ViewBag.IsUpdateAllowed = true;
            } 
            else
            {
                ViewBag.IsUpdateAllowed = false;
            }
            return View();
        }

        /// <summary>
        /// Individualisierungen nach Personen vom Exch Autoresponder View HTML holen
        /// </summary>
        /// <returns></returns>
        public ActionResult IndividualSettings()
        {
            // Same markup pattern as the basic page, with a different title; both pages share the
            // same info icon id.
            ViewBag.PageName = "ExchangeSync Autoresponder Individualisierung <i id='info-auto-responder' class='fas fa-info-circle'></i>";
            this.FillSharedViewBags();

            Webclient Webclient = HttpContext.Session["Webclient"] as Webclient;

            // As on the basic page, only the Write right turns on IsUpdateAllowed.
            if (Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Write))
            {
                ViewBag.IsUpdateAllowed = true;
            }
            else
            {
                ViewBag.IsUpdateAllowed = false;
            }
            return View();
        }



        /// <summary>
        /// Get die Grundeinstellungen vom Exch Autoresponder zurück
        /// </summary>
        /// <returns></returns>       
        [TcUserAuthorizationFilter(Function = Function.ExchSyncAutoResponder, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetBasicSettings()
        {
            // The filter attribute demands the Read right before the action runs; the work is done
            // in GetBasicSettingsInternal.
            return GetBasicSettingsInternal();
        }
        private ActionResult GetBasicSettingsInternal()
        {
            Webclient Webclient = HttpContext.Session["Webclient"] as Webclient;
            ExchSyncAutoResponderView exchSyncAutoResponderView = new ExchSyncAutoResponderView();

            // The agent context is opened per call and disposed when the using block ends; it is
            // cast to TIMECARDEntities for every query below.
            using (var ctx = Webclient.CreateAgentCtx())
            {
                // Either Write or Read is enough to view the settings. The exception is not caught
                // in this method, so it leaves the action as an unhandled error rather than as a
                // JSON error result.
                if (!Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Write) && !Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Read))
                {
                    throw new Exception("Sie haben keine Rechte die Einstellungen von dem ExchangeSync Autoresponder zu sehen.");
                }

                // Every lookup below follows the same two steps: the first row of
                // viewSettingsKeyname gives the key name, then tblSETTINGS is searched for a row
                // with that Key. The view must contain at least one row for these lookups to work.
                var _keyExchangeSyncOffset = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncOffset;
                var offsetSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncOffset));
                if (offsetSetting == null)
                {
                    // With no stored row the offset is reported as "0;0", so the client always
                    // gets a value in this two-part format.
                    exchSyncAutoResponderView.Offset = "0;0";
                }
                else
                {
                    exchSyncAutoResponderView.Offset = offsetSetting.StringValue;
                }

                // UseInternal is stored in BooleanValue rather than StringValue; a missing row and
                // a row with a null BooleanValue both yield false.
                var _keyExchangeSyncUseInternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncUseInternal;
                var useInternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncUseInternal));
                if (useInternalSetting == null)
                {
                    exchSyncAutoResponderView.UseInternal = false;
                }
                else
                {
                    if (!useInternalSetting.BooleanValue.HasValue)
                    {
                        exchSyncAutoResponderView.UseInternal = false;
                    }
                    else
                    {
                        exchSyncAutoResponderView.UseInternal = useInternalSetting.BooleanValue.Value;
                    }
                }

                // The text settings all default to an empty string when their row is missing; an
                // existing row's StringValue is passed through as it is.
                var _keyExchangeSyncSubjectInternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSubjectInternal;
                var subjectInternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncSubjectInternal));
                if (subjectInternalSetting == null)
                {
                    exchSyncAutoResponderView.SubjectInternal = string.Empty;
                }
                else
                {
                    exchSyncAutoResponderView.SubjectInternal = subjectInternalSetting.StringValue;
                }

                var _keyExchangeSyncBodyInternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncBodyInternal;
                var bodyInternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncBodyInternal));
                if (bodyInternalSetting == null)
                {
                    exchSyncAutoResponderView.BodyInternal = string.Empty;
                }
                else
                {
                    exchSyncAutoResponderView.BodyInternal = bodyInternalSetting.StringValue;
                }

                var _keyExchangeSyncSignatureInternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSignatureInternal;
                var signatureInternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncSignatureInternal));
                if (signatureInternalSetting == null)
                {
                    exchSyncAutoResponderView.SignatureInternal = string.Empty;
                }
                else
                {
                    exchSyncAutoResponderView.SignatureInternal = signatureInternalSetting.StringValue;
                }


                // The external subject, body and signature mirror the three internal lookups
                // above, each with its own key from the keyname view.
                var _keyExchangeSyncSubjectExternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSubjectExternal;
                var subjectExternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncSubjectExternal));
                if (subjectExternalSetting == null)
                {
                    exchSyncAutoResponderView.SubjectExternal = string.Empty;
                }
                else
                {
                    exchSyncAutoResponderView.SubjectExternal = subjectExternalSetting.StringValue;
                }

                var _keyExchangeSyncBodyExternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncBodyExternal;
                var bodyExternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncBodyExternal));
                if (bodyExternalSetting == null)
                {
                    exchSyncAutoResponderView.BodyExternal = string.Empty;
                }
                else
                {
                    exchSyncAutoResponderView.BodyExternal = bodyExternalSetting.StringValue;
                }

                var _keyExchangeSyncSignatureExternal = ((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSignatureExternal;
                var signatureExternalSetting = ((TIMECARDEntities)ctx).tblSETTINGS.FirstOrDefault(s => s.Key.Equals(_keyExchangeSyncSignatureExternal));
                if (signatureExternalSetting == null)
                {
                    exchSyncAutoResponderView.SignatureExternal = string.Empty;
                }
                else
                {
                    exchSyncAutoResponderView.SignatureExternal = signatureExternalSetting.StringValue;
                }
            }

            // The view model is serialized with Json.NET; Id, UseOffset and UseTemplate are not
            // set here, so they go out with their default values.
            return Content(JsonConvert.SerializeObject(exchSyncAutoResponderView), "application/json");
        }


        /// <summary>
        /// Get die Individualisierung bei Person vom Exch Autoresponder zurück
        /// </summary>
        /// <returns></returns>       
        [TcUserAuthorizationFilter(Function = Function.ExchSyncAutoResponder, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetIndividualSettings(int PersonId)
        {
            // Guarded by the same Read filter as GetBasicSettings; PersonId comes from the query
            // string of the GET request.
            return GetIndividualSettingsInternal(PersonId);
        }
        private ActionResult GetIndividualSettingsInternal(int PersonId)
        {
            Webclient Webclient = HttpContext.Session["Webclient"] as Webclient;
            ExchSyncAutoResponderView exchSyncAutoResponderView = new ExchSyncAutoResponderView();

            using (var ctx = Webclient.CreateAgentCtx())
            {
                if (!Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Write) && !Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Read))
                {
                    throw new Exception("Sie haben keine Rechte die Einstellungen von dem ExchangeSync Autoresponder zu sehen.");
                }

                // The per-person row is read through the controller's timecardDB without change
                // tracking, not through ctx, which here only scopes the rights check. Only the
                // first row for the person is used.
                tblAUTO_RESPONDER tblAUTO_RESPONDER = timecardDB
                    .tblAUTO_RESPONDER.AsNoTracking()
                    .Where(t => t.refPerson == PersonId)
                    .FirstOrDefault();
                // When the person has no row, the default-constructed view model is returned. The
                // two signature fields are never filled from tblAUTO_RESPONDER.
                if (tblAUTO_RESPONDER != null)
                {
                    exchSyncAutoResponderView.Id = tblAUTO_RESPONDER.Id;
                    exchSyncAutoResponderView.UseOffset = tblAUTO_RESPONDER.UseOffset;
                    exchSyncAutoResponderView.Offset = tblAUTO_RESPONDER.Offset;
                    exchSyncAutoResponderView.UseTemplate = tblAUTO_RESPONDER.UseTemplate;
                    exchSyncAutoResponderView.UseInternal = tblAUTO_RESPONDER.UseInternal;
                    exchSyncAutoResponderView.SubjectInternal = tblAUTO_RESPONDER.SubjectInternal;
                    exchSyncAutoResponderView.BodyInternal = tblAUTO_RESPONDER.BodyInternal;
                    exchSyncAutoResponderView.SubjectExternal = tblAUTO_RESPONDER.SubjectExternal;
                    exchSyncAutoResponderView.BodyExternal = tblAUTO_RESPONDER.BodyExternal;
                }
            }

            return Content(JsonConvert.SerializeObject(exchSyncAutoResponderView), "application/json");
        }


        /// <summary>
        /// Grundeinstellung speichern
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.ExchSyncAutoResponder, Operations = Operation.Write)]
        [HttpPost]
        public ActionResult ChangeBasicSettings(ExchSyncAutoResponderView Settings)
        {
            // The filter demands the Write right; the saving logic is in
            // ChangeBasicSettingsInternal.
            return ChangeBasicSettingsInternal(Settings);
        }

        private ActionResult ChangeBasicSettingsInternal(ExchSyncAutoResponderView Settings)
        {
            // The result starts as success and is replaced only in the catch block, so a normal
            // run returns Code 0 with this text.
            ErrorResultView am = new ErrorResultView()
            {
                Code = 0,
                Text = "Die Konfiguration wurde erfolgreich geändert."
            };

            try
            {
                Webclient Webclient = HttpContext.Session["Webclient"] as Webclient;
                using (var ctx = Webclient.CreateAgentCtx())
                {
                    // This exception is raised inside the try block, so the client receives the
                    // generic Code 12 message rather than this rights text.
                    if (!Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Write))
                    {
                        throw new Exception("Sie haben keine Rechte die Einstellungen des ExchangeSync AutoResponders zu ändern.");
                    }

                    // Each of the eight calls passes a key name from the keyname view and one
                    // submitted value to tblSETTINGS.InsertOrCreate on the same context;
                    // UseInternal is passed as a boolean, the others as strings.
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncOffset, Settings.Offset, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncUseInternal, Settings.UseInternal, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSubjectInternal, Settings.SubjectInternal, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncBodyInternal, Settings.BodyInternal, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSignatureInternal, Settings.SignatureInternal, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSubjectExternal, Settings.SubjectExternal, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncBodyExternal, Settings.BodyExternal, ((TIMECARDEntities)ctx));
                    tblSETTINGS.InsertOrCreate(((TIMECARDEntities)ctx).viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncSignatureExternal, Settings.SignatureExternal, ((TIMECARDEntities)ctx));

                    // All eight setting writes are committed by this single save; if any call
                    // above throws, the save is never reached and nothing from this request is
                    // stored.
                    ctx.SaveChangesWithoutNotify();
                }
            }
            catch (System.Exception)
            {
                // Any failure, from the rights check, a missing keyname row or the save itself,
                // collapses into Code 12; the exception details are not passed on.
                am.Code = 12;
                am.Text = "Beim Speichern der Konfiguration ist ein Fehler aufgetreten.";
                return Content(JsonConvert.SerializeObject(am), "application/json");
            }
            return Content(JsonConvert.SerializeObject(am), "application/json");
        }



        /// <summary>
        /// Individualeinstellung für Person speichern
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.ExchSyncAutoResponder, Operations = Operation.Write)]
        [HttpPost]
        public ActionResult ChangeIndividualSettings(ExchSyncAutoResponderView Settings)
        {
            // The filter demands the Write right; the saving logic is in
            // ChangeIndividualSettingsInternal.
            return ChangeIndividualSettingsInternal(Settings);
        }

        private ActionResult ChangeIndividualSettingsInternal(ExchSyncAutoResponderView Settings)
        {
            ErrorResultView am = new ErrorResultView()
            {
                Code = 0,
                Text = "Die Konfiguration wurde erfolgreich geändert."
            };

            try
            {
                Webclient Webclient = HttpContext.Session["Webclient"] as Webclient;
                using (var ctx = Webclient.CreateAgentCtx())
                {
                    if (!Webclient.IsFunctionAllowed(Function.ExchSyncAutoResponder, Operation.Write))
                    {
                        throw new Exception("Sie haben keine Rechte die Einstellungen des ExchangeSync AutoResponders zu ändern.");
                    }
                    // Settings.Id is used as the primary key of tblPERSON and looked up through
                    // timecardDB; Find returns null for an unknown id, and the access on the next
                    // line then throws into the catch block, giving Code 12.
                    tblPERSON tblPERSON = timecardDB
                        .tblPERSON.Find(Settings.Id);
                    // If the person already has an auto-responder row, the first one is updated
                    // field by field; otherwise a new row is created. Each FirstOrDefault reads
                    // the same first element of the loaded collection.
                    if (tblPERSON.tblAUTO_RESPONDER.FirstOrDefault() != null)
                    {
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().UseOffset = Settings.UseOffset;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().UseTemplate = Settings.UseTemplate;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().UseInternal = Settings.UseInternal;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().Offset = Settings.Offset;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().SubjectInternal = Settings.SubjectInternal;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().BodyInternal = Settings.BodyInternal;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().SubjectExternal = Settings.SubjectExternal;
                        tblPERSON.tblAUTO_RESPONDER.FirstOrDefault().BodyExternal = Settings.BodyExternal;
                    }
                    else
                    {
                        // The new row is added through the person's navigation collection, so the
                        // relationship links it to that person when the changes are saved.
                        tblPERSON.tblAUTO_RESPONDER.Add(new tblAUTO_RESPONDER()
                        {
                            UseOffset = Settings.UseOffset,
                            UseTemplate = Settings.UseTemplate,
                            UseInternal = Settings.UseInternal,
                            Offset = Settings.Offset,
                            SubjectInternal = Settings.SubjectInternal,
                            BodyInternal = Settings.BodyInternal,
                            SubjectExternal = Settings.SubjectExternal,
                            BodyExternal = Settings.BodyExternal
                        });
                    }

                    // The changes were made on timecardDB, so that context is saved here; ctx is
                    // not saved in this method. The result object and an error text are passed to
                    // the helper.
                    DbHelper.SaveChanges(timecardDB, am, "Fehler beim Speichern der Konfiguration", true);
                }
            }
            catch (System.Exception)
            {
                // As in the basic save, every exception in this method is reported as Code 12 with
                // the same generic text.
                am.Code = 12;
                am.Text = "Beim Speichern der Konfiguration ist ein Fehler aufgetreten.";
                return Content(JsonConvert.SerializeObject(am), "application/json");
            }
            // Reached only when no exception was thrown; am is returned as it stands after the
            // save helper call.
            return Content(JsonConvert.SerializeObject(am), "application/json");
        }




    }
}
