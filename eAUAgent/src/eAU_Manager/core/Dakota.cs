using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eAU_Agent;
using eAU_Entity.EntityFramework;
using CommunicationServer = Dakota.CommunicationServer;

namespace eAU_Manager.core
{
    /// <summary>
    /// The agent's side of dakota, the insurers' communication server in the folder DakotaFolder.
    /// </summary>
    public static class Dakota
    {
        static readonly NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        private static CommunicationServer Server()
        {
            return new CommunicationServer(App.DakotaFolder);
        }

        /// <summary>
        /// Hands the files waiting in the request folder to dakota, has it send them and records
        /// when each request was sent. Returns how many files were sent.
        /// </summary>
        public static int ProcessData(eAU_TIMECARDEntities ctx)
        {
            CommunicationServer server = Server();
            if (Directory.Exists(App.RequestFolder))
            {
                foreach (string file in Directory.GetFiles(App.RequestFolder, "*.xml"))
                {
                    server.Hand(file);
                }
            }

            string[] sent = server.Send();
            foreach (string name in sent)
            {
                tblREQUEST request = ctx.tblREQUESTs.FirstOrDefault(r => r.FileName == name);
                if (request != null)
                {
                    request.Sent = DateTime.Now;
                }
            }
            ctx.SaveChanges();
            log.Debug(sent.Length + " Dateien an dakota übertragen");
            return sent.Length;
        }

        /// <summary>
        /// Whether dakota has news, and its status code.
        /// </summary>
        public static bool CheckStatus(eAU_TIMECARDEntities ctx, out int status)
        {
            bool hasNews = Server().GetStatus(out status);
            log.Debug("dakota Status: " + (hasNews ? status.ToString() : "keine Neuigkeiten"));
            return hasNews;
        }

        /// <summary>
        /// Fetches the insurers' master data file from dakota into MasterDataFile and updates the
        /// insurers' table from it.
        /// </summary>
        public static void Stammdatenupdate(eAU_TIMECARDEntities ctx)
        {
            CommunicationServer server = Server();
            foreach (string file in server.Received(Path.GetFileName(App.MasterDataFile)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(App.MasterDataFile));
                File.Copy(file, App.MasterDataFile, true);
                server.Fetched(file);
            }

            String retVal = HealthInsuranceV2.Update(ctx);
            if (!String.IsNullOrEmpty(retVal))
            {
                log.Debug(retVal);
            }
        }

        /// <summary>
        /// Backs up the eAU database into a new file in the backup folder.
        /// </summary>
        public static void Datensicherung(eAU_TIMECARDEntities ctx)
        {
            Directory.CreateDirectory(App.BackupFolder);
            string file = Path.Combine(App.BackupFolder, "eAU_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db");
            ctx.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, "VACUUM INTO @p0", file);
            log.Debug("Datensicherung " + file);
        }

        /// <summary>
        /// Queues a status request, which tells dakota when it is sent that its news was read.
        /// </summary>
        public static void InsertStatusRequest()
        {
            Directory.CreateDirectory(App.RequestFolder);
            DateTime now = DateTime.Now;
            new XElement("eAUStatusRequest", new XAttribute("Created", now.ToString("s"))).Save(Path.Combine(App.RequestFolder, "Status_" + now.ToString("yyyyMMddHHmmssfff") + ".xml"));
        }
    }
}
