namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A receiver of the mails of a notification event: a person (with the person's address) or an address.
    /// </summary>
    public partial class ltblNOTIFICATION_EMAIL
    {
        public int Id { get; set; }
        public int refEvent { get; set; }
        public int? refPerson { get; set; }
        public string EMail { get; set; }
    }
}
