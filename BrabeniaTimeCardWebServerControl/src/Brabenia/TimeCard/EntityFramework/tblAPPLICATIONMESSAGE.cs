using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An alarm of the program (eType: information, warning, error; eState: new, read, done, with who
    /// set it done when).
    /// </summary>
    public partial class tblAPPLICATIONMESSAGE
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public int eType { get; set; }
        public int eState { get; set; }
        public DateTime? StateDate { get; set; }
        public int? refStatePerson { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
    }
}
