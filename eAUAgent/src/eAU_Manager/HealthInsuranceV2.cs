// The insurers' master data file (Beitragssatzdatei), one insurer a line:
//   <company number, 8 digits>;<name>
// Empty lines and lines starting with '#' are skipped. The file lists every insurer, so one that
// is missing from it is removed from the insurers' table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using eAU_Agent;
using eAU_Entity.EntityFramework;

namespace eAU_Manager
{
    /// <summary>
    /// Updates the insurers' table from the master data file.
    /// </summary>
    public static class HealthInsuranceV2
    {
        /// <summary>
        /// Reads MasterDataFile, when there is one, into the insurers' table and renames it to
        /// *.eingelesen. Returns what was done, or null when there was no file.
        /// </summary>
        public static string Update(eAU_TIMECARDEntities ctx)
        {
            string file = App.MasterDataFile;
            if (!File.Exists(file))
            {
                return null;
            }

            var insurers = new Dictionary<string, string>();
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0 || lines[i].StartsWith("#"))
                {
                    continue;
                }

                string[] fields = lines[i].Split(';');
                string bn = fields[0].Trim();
                if (fields.Length < 2 || bn.Length != 8 || !bn.All(char.IsDigit))
                {
                    return "Stammdatendatei " + file + " nicht eingelesen: Zeile " + (i + 1) + " ist ungültig";
                }
                insurers[bn] = fields[1].Trim();
            }

            int changed = 0;
            int removed = 0;
            foreach (tblHEALTHINSURANCE insurer in ctx.tblHEALTHINSURANCEs.ToList())
            {
                if (!insurers.TryGetValue(insurer.BN, out string name))
                {
                    ctx.tblHEALTHINSURANCEs.Remove(insurer);
                    removed++;
                    continue;
                }

                if (insurer.Name != name)
                {
                    insurer.Name = name;
                    changed++;
                }
                insurers.Remove(insurer.BN);
            }

            foreach (KeyValuePair<string, string> insurer in insurers)
            {
                ctx.tblHEALTHINSURANCEs.Add(new tblHEALTHINSURANCE { BN = insurer.Key, Name = insurer.Value });
            }
            ctx.SaveChanges();

            File.Delete(file + ".eingelesen");
            File.Move(file, file + ".eingelesen");
            return "Stammdatendatei eingelesen: " + insurers.Count + " Krankenkassen neu, " + changed + " geändert, " + removed + " entfernt";
        }
    }
}
