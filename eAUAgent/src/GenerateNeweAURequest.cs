/*
 * Scheduled task that builds new eAU request files, hands them to Dakota for transmission and,
 * only when nothing was sent, checks the Dakota status and reads incoming responses. Each step
 * opens and disposes its own eAU_TIMECARDEntities context, so no tracked entity state passes
 * between steps. ExecuteTask runs the steps in order, and a false result from request creation
 * stops the run early. Any exception is logged at debug level and swallowed, so ExecuteTask
 * returns normally.
 */
using System;
using eAU_Entity.EntityFramework;
using eAU_Agent_Service;

namespace eAU_Agent
{
    public class GenerateNeweAURequest : EAUScheduledTask
    {
        static readonly NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        public GenerateNeweAURequest() : base()
        {
            name = "Generiere neue eAU Abbfragen";
        }

        public override void ExecuteTask()
        {
            try
            {
                // When request creation reports false, neither transmission nor response reading
                // happens in this run.
                if (CreateEAURequests())
                {
                    log.Debug("Übertrage Daten mittels dakota");
                    
                    // Responses are read only when ProcessData sent nothing. A run that transmits
                    // at least one request therefore defers response reading to a later run.
                    if (ProcessRequests() == 0)
                    {
                        log.Debug("Keine neuen Anfragen, hole nun neue eAU Antworten");
                        ReadResponse();
                    }

                    log.Debug("Übertragen der Daten mittels dakota beendet");
                }
            }
            catch (Exception ex)
            {
                log.Debug("Fehler beim Generieren der neuen eAU Anfragen und Auswerten der Rückmeldungen " + ex.Message);
                log.Debug("StackTrace: " + ex.StackTrace);
                // The inner message is logged only when it is non-empty. The inner exception's
                // stack trace is not logged.
                if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                {
                    log.Debug("Inner exception " + ex.InnerException.Message);
                }
            }
        }

        private bool CreateEAURequests()
        {
            bool isOk = false;
            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                isOk = eAU_Manager.core.EAURequestGen.CreateXMLRequestFile(ctx, false);
            }
            return isOk;
        }

        private int ProcessRequests()
        {
            int requestSend = 0;
            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                requestSend = eAU_Manager.core.Dakota.ProcessData(ctx);
            }
            return requestSend;
        }

        private void ReadResponse()
        {
            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                int status;
                log.Debug("ReadResponse - CheckStatus");
                // status is only looked at when CheckStatus reports news.
                bool hasNews = eAU_Manager.core.Dakota.CheckStatus(ctx, out status);

                if (hasNews)
                {
                    // The two status sets do not overlap, so at most one of Stammdatenupdate and
                    // Datensicherung runs. A status in neither set, for example 400, skips both
                    // but still inserts and sends the status request.
                    if ((status == 100) || (status == 101) || (status == 300) || (status == 301))
                    {
                        // Stammdatenupdate
                        log.Debug("ReadResponse - Stammdatenupdate");
                        eAU_Manager.core.Dakota.Stammdatenupdate(ctx);
                    }

                    if ((status == 200) || (status == 201))
                    {
                        // Datensicherung
                        log.Debug("ReadResponse - Datensicherung");
                        eAU_Manager.core.Dakota.Datensicherung(ctx);
                    }

                    //StatusRequest übergeben
                    log.Debug("ReadResponse - InsertStatusRequest");
                    eAU_Manager.core.Dakota.InsertStatusRequest();

                    //Status-Datei verschicken
                    log.Debug("ReadResponse - ProcessData");
                    // Unlike in ProcessRequests, the count returned here is ignored.
                    eAU_Manager.core.Dakota.ProcessData(ctx);
                }

                // Reading responses and checking errors run whether or not CheckStatus reported
                // news.
                log.Debug("ReadResponse - ReadResponse");
                eAU_Manager.core.EAUResponseReader.ReadResponse(ctx);

                log.Debug("ReadResponse - CheckErrors");
                eAU_Manager.core.EAUResponseReader.CheckErrors(ctx);
            }
        }
    }
}
