namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person in the list of second factors; State 1: left the company; TotpState 0 none, 1 set, 2 required.
    /// </summary>
    public class TotpPersonView
    {
        public int Id { get; set; }
        public long PersonNo { get; set; }
        public string PersonNoString { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public int State { get; set; }
        public int TotpState { get; set; }
    }
}
