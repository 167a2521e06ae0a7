using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A birthday or service anniversary of a person (PersonId negative for an anniversary; Period:
    /// when it is, in words).
    /// </summary>
    public class PersonEventView
    {
        public int Id { get; set; }
        public int PersonId { get; set; }
        public string Event { get; set; }
        public DateTime Date { get; set; }
        public string Period { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string PersonNo { get; set; }
    }
}
