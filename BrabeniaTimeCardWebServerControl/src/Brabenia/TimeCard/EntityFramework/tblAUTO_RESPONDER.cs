namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person's own texts of the Exchange auto-responder (in place of the basic settings when
    /// UseTemplate is not set).
    /// </summary>
    public partial class tblAUTO_RESPONDER
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public bool UseOffset { get; set; }
        public string Offset { get; set; }
        public bool UseTemplate { get; set; }
        public bool UseInternal { get; set; }
        public string SubjectInternal { get; set; }
        public string BodyInternal { get; set; }
        public string SubjectExternal { get; set; }
        public string BodyExternal { get; set; }
    }
}
