using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An entry of the program's log kept in the database (licence checks, recalculations).
    /// </summary>
    public partial class tblLOG
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Level { get; set; }
        public string CallSite { get; set; }
        public string Message { get; set; }
        public string InnerException { get; set; }
        public string AdditionalInfo { get; set; }
        public string StackTrace { get; set; }
        public DateTime LoggedOnDate { get; set; }
    }
}
