/*
 * Scheduled task that refreshes the health insurance master data through HealthInsuranceV2.Update
 * inside a fresh, disposed context. Any non-empty text returned is logged, and any exception is
 * logged at debug level and swallowed.
 */
using System;
using eAU_Entity.EntityFramework;
using eAU_Manager;
using eAU_Agent_Service;

namespace eAU_Agent
{
    public class UpdateBeitragssatzdatei : EAUScheduledTask
    {
        static readonly NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        public UpdateBeitragssatzdatei() : base()
        {
            name = "Update Beitragssatzdatei";
        }

        public override void ExecuteTask()
        {
            try
            {
                log.Debug("Aktualisiere Stammdatendatei");
                using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
                {
                    String retVal = HealthInsuranceV2.Update(ctx);
                    // A null or empty return value produces no log entry.
                    if (!String.IsNullOrEmpty(retVal))
                    {
                        log.Debug(retVal);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Fehler beim Aktualisieren der Stammdatendatei " + ex.Message);
                log.Debug("StackTrace: " + ex.StackTrace);
                // Only the inner exception's message is added, and only when it is non-empty.
                if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                {
                    log.Debug("Inner exception " + ex.InnerException.Message);
                }
            }
        }
    }
}
