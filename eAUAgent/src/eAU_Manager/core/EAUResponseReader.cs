// An insurer's reply as dakota receives it, a file *.xml that names its request by the request's
// Id. Code 0 means no error; any other code is the insurer's error code, explained in Message.
// Certificate holds the certified period when the insurer sends one, with the day of diagnosis,
// whether it is a follow-up certificate, an accident, a work accident or one of an accident doctor
// (DArzt), and the day it was cancelled (Storno); Hospital a stay in hospital (To: none yet):
//   <eAUResponse Request="12" Code="0">
//     <Message>AU liegt vor</Message>
//     <Certificate From="2026-01-05" To="2026-01-09" Diagnosed="2026-01-05" FollowUp="false"
//                  Accident="false" WorkAccident="false" DArzt="false" Storno="2026-01-07" />
//     <Hospital From="2026-01-06" To="2026-01-08" />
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
                        XElement hospital = reply.Element("Hospital");
                        request.tblRESPONSE.Add(new tblRESPONSE
                        {
                            Received = DateTime.Now,
                            Code = (int)reply.Attribute("Code"),
                            Message = (string)reply.Element("Message"),
                            From = (DateTime?)certificate?.Attribute("From"),
                            To = (DateTime?)certificate?.Attribute("To"),
                            DiagnoseDate = (DateTime?)certificate?.Attribute("Diagnosed"),
                            FollowUp = (bool?)certificate?.Attribute("FollowUp"),
                            Accident = (bool?)certificate?.Attribute("Accident"),
                            WorkAccident = (bool?)certificate?.Attribute("WorkAccident"),
                            DArzt = (bool?)certificate?.Attribute("DArzt"),
                            StornoDate = (DateTime?)certificate?.Attribute("Storno"),
                            KHFrom = (DateTime?)hospital?.Attribute("From"),
                            KHTo = (DateTime?)hospital?.Attribute("To"),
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
