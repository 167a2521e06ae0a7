using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A comment on a notification, by the person who wrote it.
    /// </summary>
    public partial class ltblNOTIFICATION_HISTORY
    {
        public int Id { get; set; }
        public int refNotification { get; set; }
        public int? refPerson { get; set; }
        public DateTime ActionTime { get; set; }
        public string Comment { get; set; }
    }
}
