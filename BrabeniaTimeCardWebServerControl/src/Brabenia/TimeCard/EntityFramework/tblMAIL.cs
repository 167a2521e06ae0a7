using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A mail waiting in the outbox (or sent): its subject and bodies; the markers #HEADER#, #FOOTER#,
    /// #LOGO#, #CR# and #BR# are filled in when it is sent or shown.
    /// </summary>
    public partial class tblMAIL
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string BodyPlain { get; set; }
        public string BodyHtml { get; set; }

        public virtual ICollection<ltblMAIL_RECEIVER> ltblMAIL_RECEIVER { get; set; } = new HashSet<ltblMAIL_RECEIVER>();
        public virtual ICollection<ltblMAIL_ATTACHMENT> ltblMAIL_ATTACHMENT { get; set; } = new HashSet<ltblMAIL_ATTACHMENT>();
    }
}
