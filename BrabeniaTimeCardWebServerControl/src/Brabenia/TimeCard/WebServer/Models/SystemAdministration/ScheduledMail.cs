/*
 * Copies recipients, subject and body from a scheduled mail row into a view object the pages can
 * read and send back.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models.SystemAdministration
{
    public class ScheduledMail
    {
        public ScheduledMail(tblSCHEDULED_MAIL mail)
        {
            Recipients = mail.Recipients;
            Subject = mail.Subject;
            Body = mail.Body;
        }

        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
