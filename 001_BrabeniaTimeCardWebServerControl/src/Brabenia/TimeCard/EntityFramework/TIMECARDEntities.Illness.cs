using System;
using System.Linq;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures of the illness pages.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// Tells of an event of the illness pages concerning the person (13: a sick note was
        /// reported, refObject its report; 14: a certificate's state was recorded, refObject the
        /// state): a notification of the event for the person on the first day the report or
        /// certificate names (else today), with the text given.
        /// </summary>
        public virtual void uspGenerateUserNotifications(int personId, int eventType, int refObject, string info)
        {
            DateTime? day = eventType == 13 ? ltblILLNESS_MESSAGE.Where(t => t.Id == refObject).Select(t => t.From).FirstOrDefault()
                : ltblILLNESS_STATE.Where(t => t.Id == refObject).Select(t => t.From ?? t.To).FirstOrDefault();
            string name = tblNOTIFICATION_EVENT.Where(t => t.eType == eventType).Select(t => t.Name).FirstOrDefault();
            uspAddNotification(eventType, personId, day ?? DateTime.Today, name, info);
        }
    }
}
