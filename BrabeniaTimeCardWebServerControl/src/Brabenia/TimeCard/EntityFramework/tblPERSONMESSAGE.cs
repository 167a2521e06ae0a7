using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A message in the inbox of a person; ReadDate: when the person read it.
    /// </summary>
    public partial class tblPERSONMESSAGE
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime Date { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public DateTime? ReadDate { get; set; }
    }
}
