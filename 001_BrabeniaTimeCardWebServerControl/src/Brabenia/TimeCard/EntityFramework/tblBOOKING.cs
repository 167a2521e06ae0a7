using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A booking of a person.
    /// </summary>
    public partial class tblBOOKING
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BookingTime { get; set; }
    }
}
