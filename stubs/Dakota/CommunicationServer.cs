// Stand-in for dakota, the communication server through which the eAU agent exchanges files with
// the health insurers. It keeps everything in one folder:
//   Ausgang/    files handed over, waiting to be sent
//   Gesendet/   files sent (the real server transmits them to the insurers)
//   Eingang/    files from the insurers (replies, master data), placed here by hand or by a test
//   Abgeholt/   files from Eingang that the client has fetched
//   Status.txt  news for the client: a status code (100, 101, 300, 301: master data update
//               available; 200, 201: backup due). No file, no news. Sending a status request (a
//               file whose name starts with "Status") tells the server that the news was read.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dakota
{
    public class CommunicationServer
    {
        private readonly string folder;

        public CommunicationServer(string folder)
        {
            this.folder = folder;
            foreach (string name in new[] { "Ausgang", "Gesendet", "Eingang", "Abgeholt" })
            {
                Directory.CreateDirectory(Path.Combine(folder, name));
            }
        }

        private string StatusFile => Path.Combine(folder, "Status.txt");

        /// <summary>
        /// Takes over a file to be sent: it is moved into Ausgang.
        /// </summary>
        public void Hand(string file)
        {
            MoveInto(file, "Ausgang");
        }

        /// <summary>
        /// Sends every file waiting in Ausgang and returns their names.
        /// </summary>
        public string[] Send()
        {
            var sent = new List<string>();
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Ausgang")).OrderBy(f => f))
            {
                string name = Path.GetFileName(file);
                if (name.StartsWith("Status"))
                {
                    File.Delete(StatusFile);
                }
                MoveInto(file, "Gesendet");
                sent.Add(name);
            }
            return sent.ToArray();
        }

        /// <summary>
        /// Whether there is news for the client, and its status code.
        /// </summary>
        public bool GetStatus(out int status)
        {
            status = 0;
            return File.Exists(StatusFile) && int.TryParse(File.ReadAllText(StatusFile).Trim(), out status);
        }

        /// <summary>
        /// The files in Eingang that match the pattern.
        /// </summary>
        public string[] Received(string searchPattern)
        {
            return Directory.GetFiles(Path.Combine(folder, "Eingang"), searchPattern).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// Marks a received file as fetched: it is moved from Eingang into Abgeholt.
        /// </summary>
        public void Fetched(string file)
        {
            MoveInto(file, "Abgeholt");
        }

        private void MoveInto(string file, string subfolder)
        {
            string target = Path.Combine(folder, subfolder, Path.GetFileName(file));
            File.Delete(target);
            File.Move(file, target);
        }
    }
}
