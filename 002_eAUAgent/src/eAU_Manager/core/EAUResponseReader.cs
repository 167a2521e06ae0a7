// An insurer's reply as dakota receives it, a file *.xml that names its request by the request's
// Id. Code 0 means no error; any other code is the insurer's error code, explained in Message.
// Certificate holds the certified period when the insurer sends one:
//   <eAUResponse Request="12" Code="0">
//     <Message>AU liegt vor</Message>
//     <Certificate From="2026-01-05" To="2026-01-09" />
//   </eAUResponse>
using System;
using System.Linq;
using System.Xml.Linq;
using eAU_Agent;
using eAU_Entity.EntityFramework;
using CommunicationServer = Dakota.CommunicationServer;

namespace eAU_Manager.core
{
    /// <summary>
    /// Reads the insurers' replies from dakota into the eAU database.
    /// </summary>
    public static class EAUResponseReader
    {
        static readonly NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores every reply waiting at dakota against its request and fetches it there. A reply
        /// that cannot be read stays at dakota.
        /// </summary>
        public static void ReadResponse(eAU_TIMECARDEntities ctx)
        {
            var server = new CommunicationServer(App.DakotaFolder);
            foreach (string file in server.Received("*.xml"))
            {
                try
                {
                    XElement reply = XDocument.Load(file).Root;
                    tblREQUEST request = ctx.tblREQUESTs.Find((int)reply.Attribute("Request"));
                    if (request == null)
                    {
                        log.Warn("Antwort " + file + " gehört zu keiner bekannten Anfrage");
                    }
                    else
                    {
                        XElement certificate = reply.Element("Certificate");
                        request.tblRESPONSE.Add(new tblRESPONSE
                        {
                            Received = DateTime.Now,
                            Code = (int)reply.Attribute("Code"),
                            Message = (string)reply.Element("Message"),
                            From = (DateTime?)certificate?.Attribute("From"),
                            To = (DateTime?)certificate?.Attribute("To"),
                        });
                        ctx.SaveChanges();
                    }
                    server.Fetched(file);
                }
                catch (Exception ex)
                {
                    log.Error("Antwort " + file + " konnte nicht gelesen werden: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Marks the requests whose reply reports an error.
        /// </summary>
        public static void CheckErrors(eAU_TIMECARDEntities ctx)
        {
            foreach (tblREQUEST request in ctx.tblREQUESTs.Where(r => !r.Error && r.tblRESPONSE.Any(a => a.Code != 0)).ToList())
            {
                log.Debug("eAU Anfrage " + request.FileName + " wurde mit einem Fehler beantwortet");
                request.Error = true;
            }
            ctx.SaveChanges();
        }
    }
}
