using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Threading.Tasks;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.WebSockets;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures of mails, notifications and supervisors, and the telling of the
    /// browsers about changed data through the SignalR hub.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The name under which the hub accepts changes to hand on to the browsers.
        /// </summary>
        private const string HubSender = "belsatixservice";

        /// <summary>
        /// Queues a mail to one address. Mails wait in tblMAIL until the mail program sends them;
        /// its frame (#HEADER#, #FOOTER#) is filled in from the templates when it is sent.
        /// </summary>
        public virtual void uspSendEmailToSingleEmail(string body, string subject, string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                throw new ArgumentException("Es ist keine E-Mail-Adresse angegeben.");
            QueueMail(subject, "#HEADER#" + body + "#FOOTER#", "#HEADER#" + body + "#FOOTER#", new[] { address.Trim() });
            SaveChangesWithoutNotify();
        }

        /// <summary>
        /// Queues a mail to the receivers of its event for each notification not yet sent, and
        /// marks the notifications sent. A notification of a disabled event, or of a person outside
        /// the groups the event is restricted to, is marked without a mail.
        /// </summary>
        public virtual void uspSendNotifications()
        {
            string subjectTemplate = MailText(MailTemplate.Notification, MailType.Subject) ?? "#NAME#";
            string textTemplate = MailText(MailTemplate.Notification, MailType.BodyText) ?? "#TEXT#";
            string htmlTemplate = MailText(MailTemplate.Notification, MailType.BodyHtml) ?? "#TEXT#";
            DateTime today = DateTime.Today;
            foreach (var notification in tblNOTIFICATION.Where(t => !t.Notified).ToList())
            {
                notification.Notified = true;
                var notificationEvent = notification.tblNOTIFICATION_EVENT;
                var groups = notificationEvent.tblGROUP.Select(t => t.Id).ToList();
                if (!notificationEvent.Enabled || (groups.Any() && !ltblPERSON_GROUPS.Any(t => t.refPerson == notification.refPerson && groups.Contains(t.refGroup)
                    && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today))))
                    continue;
                var receivers = notificationEvent.ltblNOTIFICATION_EMAIL.Select(t => t.EMail).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
                if (receivers.Count == 0)
                    continue;
                string name = tblPERSON.Where(t => t.Id == notification.refPerson).Select(t => t.Firstname + " " + t.Surname).FirstOrDefault();
                string subject = EventText(notificationEvent, 1);
                subject = (string.IsNullOrEmpty(subject) ? subjectTemplate : subject).Replace("#NAME#", name);
                QueueMail(subject,
                    "#HEADER#" + textTemplate.Replace("#NAME#", name).Replace("#TEXT#", GetNotificationText(notification, false)) + "#FOOTER#",
                    "#HEADER#" + htmlTemplate.Replace("#NAME#", name).Replace("#TEXT#", GetNotificationText(notification, true)) + "#FOOTER#",
                    receivers);
            }
            SaveChangesWithoutNotify();
        }

        /// <summary>
        /// The text of a notification: the text its event has (in German), then the message it
        /// was raised with; the event's name when both are empty. Line breaks (#BR#, #CR#) become
        /// HTML breaks or new lines.
        /// </summary>
        public string GetNotificationText(tblNOTIFICATION notification, bool html)
        {
            var notificationEvent = notification.tblNOTIFICATION_EVENT ?? tblNOTIFICATION_EVENT.Find(notification.refEvent);
            string text = string.Join("#BR#", new[] { EventText(notificationEvent, 2), notification.Message }.Where(t => !string.IsNullOrEmpty(t)));
            if (text.Length == 0)
                text = notificationEvent?.Name ?? string.Empty;
            string lineBreak = html ? "<br/>" : Environment.NewLine;
            return text.Replace("#BR#", lineBreak).Replace("#CR#", lineBreak);
        }

        /// <summary>
        /// Tells the browsers that data of the type changed for the person (0: no person).
        /// </summary>
        public void NotifyClients(Type type, int personId)
        {
            NotifyClients(new[] { Tuple.Create(type.ToString(), personId) });
        }

        /// <summary>
        /// Tells the browsers about changed data without waiting: entity type names, each with the
        /// person concerned.
        /// </summary>
        public Task NotifyClientsAsync(List<Tuple<string, int>> changes)
        {
            return Task.Run(() => NotifyClients(changes));
        }

        /// <summary>
        /// Hands the changed entity types ("type#person") to the hub, which tells the browsers of
        /// each channel that shows them. A failure is logged: the data is saved already.
        /// </summary>
        public void NotifyClients(IEnumerable<Tuple<string, int>> changes)
        {
            var keys = changes.Select(t => t.Item2 > 0 ? t.Item1 + "#" + t.Item2 : t.Item1).Distinct().ToList();
            if (keys.Count == 0)
                return;
            try
            {
                using (var hub = new TimeCardHub { Clients = new HubContextCaller(GlobalHost.ConnectionManager.GetHubContext<TimeCardHub>().Clients) })
                    hub.Send(HubSender, JsonConvert.SerializeObject(keys));
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetLogger(nameof(TIMECARDEntities)).Warn(ex, "Die Clients konnten nicht benachrichtigt werden");
            }
        }

        /// <summary>
        /// The entities added, changed or deleted in the context: their type, with the person they
        /// belong to (refPerson, or the person itself).
        /// </summary>
        private List<Tuple<string, int>> ChangedEntities()
        {
            var changes = new List<Tuple<string, int>>();
            foreach (var entry in ChangeTracker.Entries().Where(t => t.State == EntityState.Added || t.State == EntityState.Modified || t.State == EntityState.Deleted))
            {
                Type type = ObjectContext.GetObjectType(entry.Entity.GetType());
                var values = entry.State == EntityState.Deleted ? entry.OriginalValues : entry.CurrentValues;
                string column = type == typeof(tblPERSON) ? "Id" : values.PropertyNames.Contains("refPerson") ? "refPerson" : null;
                changes.Add(Tuple.Create(type.ToString(), column == null ? 0 : (values[column] as int?) ?? 0));
            }
            return changes;
        }

        private void QueueMail(string subject, string bodyPlain, string bodyHtml, IEnumerable<string> addresses)
        {
            var mail = new tblMAIL { Subject = subject, BodyPlain = bodyPlain, BodyHtml = bodyHtml };
            DateTime now = DateTime.Now;
            foreach (string address in addresses)
            {
                var receiver = new ltblMAIL_RECEIVER { Address = address };
                receiver.ltblMAIL_HISTORY.Add(new ltblMAIL_HISTORY { eMailState = (int)MailState.Created, ActionTime = now });
                mail.ltblMAIL_RECEIVER.Add(receiver);
            }
            tblMAIL.Add(mail);
        }

        /// <summary>
        /// The German text of a template for the neutral salutation; null when there is none.
        /// </summary>
        private string MailText(MailTemplate template, MailType type)
        {
            string text = tblMAIL_TEMPLATE.Where(t => t.eMailTemplate == (int)template && t.eMailType == (int)type && t.LCID == 1031 && t.eMailGender == (int)MailGender.Neutral)
                .Select(t => t.Text).FirstOrDefault();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string EventText(tblNOTIFICATION_EVENT notificationEvent, int type)
        {
            return notificationEvent?.tblNOTIFICATION_TEXT.Where(t => t.eType == type && t.Language == "DE").Select(t => t.Text).FirstOrDefault();
        }
    }
}
