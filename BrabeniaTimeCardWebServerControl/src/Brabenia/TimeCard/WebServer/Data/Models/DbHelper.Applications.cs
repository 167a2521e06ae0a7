using System;
using System.Linq;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Data.Models
{
    /// <summary>
    /// Lookups of the applications the pages share.
    /// </summary>
    public static partial class DbHelper
    {
        /// <summary>
        /// True when no one decides the absence applications of the person on the day (today when
        /// none is given): none of the person's supervisor levels names a supervisor then.
        /// </summary>
        public static bool HasNoSupervisor(TIMECARDEntities ctx, tblPERSON person, DateTime? day)
        {
            DateTime date = (day ?? DateTime.Today).Date;
            return !ctx.GetSupervisorLevels(person.Id, date, false).Any(t => ctx.GetSupervisorsOfLevel(t, person.Id, date).Any());
        }

        /// <summary>
        /// The hours after midnight the person's booking day begins on the date (the working
        /// profile's BeginAddHours; 0 without one).
        /// </summary>
        public static int GetBeginnAddHours(TIMECARDEntities ctx, int personId, DateTime date)
        {
            var person = ctx.tblPERSON.Find(personId);
            return person == null ? 0 : ctx.GetDayProfile(person, date.Date).WorkingProfile?.BeginAddHours ?? 0;
        }
    }
}
