// An eAU request as this agent writes it, one file per request (eAU_<request id>.xml), with one
// Range per reported period of the sick leave:
//   <eAURequest Id="12" Created="2026-01-12T08:00:00">
//     <SickLeave Id="3" IdOriginal="41" Storno="false" />
//     <Person PersonalNo="0042" Firstname="Eva" Surname="Muster" Birthday="1980-04-01" InsuranceNo="A123456789" />
//     <Insurer BN="12345678" />
//     <Range From="2026-01-05" To="2026-01-09" />
//   </eAURequest>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eAU_Agent;
using eAU_Entity.EntityFramework;

namespace eAU_Manager.core
{
    /// <summary>
    /// Writes the eAU requests for the sick leaves that await one.
    /// </summary>
    public static class EAURequestGen
    {
        static readonly NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes a request into the request folder for every sick leave that is not cancelled and
        /// has no request yet or is to be sent again, and records it against the sick leave. A
        /// request is due the day after the required period (AURequiredPeriod days from the first
        /// day of illness); ignoreDueDate writes it before. Returns false when writing failed.
        /// </summary>
        public static bool CreateXMLRequestFile(eAU_TIMECARDEntities ctx, bool ignoreDueDate)
        {
            try
            {
                Directory.CreateDirectory(App.RequestFolder);
                var waiting = ctx.tblSICKLEAVEs.Where(s => !s.Cancellation && (s.SendAgain || !s.tblREQUEST.Any())).ToList();
                foreach (tblSICKLEAVE sickLeave in waiting)
                {
                    if (!sickLeave.ltblSICKLEAVE_RANGE.Any())
                    {
                        continue;
                    }

                    DateTime firstDay = sickLeave.ltblSICKLEAVE_RANGE.Min(r => r.From).Date;
                    if (!ignoreDueDate && DateTime.Today < firstDay.AddDays(sickLeave.AURequiredPeriod + 1))
                    {
                        continue;
                    }

                    string personalNo = sickLeave.PersonalNoAlpha;
                    tblPERSON person = ctx.tblPERSONs.FirstOrDefault(p => p.PersonalNoAlpha == personalNo);
                    if (person == null || String.IsNullOrEmpty(person.HealthInsuranceBN))
                    {
                        log.Debug("Keine eAU Anfrage für Krankmeldung " + sickLeave.IdOriginal + ": Person " + personalNo + " oder ihre Krankenkasse ist unbekannt");
                        continue;
                    }

                    // The request row and its file are made together: if writing the file fails,
                    // the row is rolled back and the sick leave still awaits its request.
                    using (var transaction = ctx.Database.BeginTransaction())
                    {
                        var request = new tblREQUEST { Created = DateTime.Now };
                        sickLeave.tblREQUEST.Add(request);
                        sickLeave.SendAgain = false;
                        ctx.SaveChanges();
                        request.FileName = "eAU_" + request.Id + ".xml";
                        ctx.SaveChanges();
                        Write(request, sickLeave, person).Save(Path.Combine(App.RequestFolder, request.FileName));
                        transaction.Commit();
                        log.Debug("eAU Anfrage " + request.FileName + " für Krankmeldung " + sickLeave.IdOriginal + " erstellt");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Fehler beim Erstellen der eAU Anfragen: " + ex.Message);
                return false;
            }
        }

        private static XElement Write(tblREQUEST request, tblSICKLEAVE sickLeave, tblPERSON person)
        {
            return new XElement("eAURequest",
                new XAttribute("Id", request.Id),
                new XAttribute("Created", request.Created.ToString("s")),
                new XElement("SickLeave",
                    new XAttribute("Id", sickLeave.Id),
                    new XAttribute("IdOriginal", sickLeave.IdOriginal),
                    new XAttribute("Storno", sickLeave.Storno)),
                new XElement("Person",
                    new XAttribute("PersonalNo", person.PersonalNoAlpha),
                    new XAttribute("Firstname", person.Firstname ?? ""),
                    new XAttribute("Surname", person.Surname ?? ""),
                    person.Birthday == null ? null : new XAttribute("Birthday", Day(person.Birthday.Value)),
                    new XAttribute("InsuranceNo", person.InsuranceNo ?? "")),
                new XElement("Insurer", new XAttribute("BN", person.HealthInsuranceBN)),
                sickLeave.ltblSICKLEAVE_RANGE.OrderBy(r => r.From).Select(r => new XElement("Range",
                    new XAttribute("From", Day(r.From)),
                    new XAttribute("To", Day(r.To)))));
        }

        private static string Day(DateTime day)
        {
            return day.ToString("yyyy-MM-dd");
        }
    }
}
