namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The texts of the Exchange auto-responder: the basic settings, or a person's own (Id: the
    /// person's row; UseTemplate: the basic texts apply). Offset: days before;days after.
    /// </summary>
    public class ExchSyncAutoResponderView
    {
        public int Id { get; set; }
        public bool UseOffset { get; set; }
        public string Offset { get; set; }
        public bool UseTemplate { get; set; }
        public bool UseInternal { get; set; }
        public string SubjectInternal { get; set; }
        public string BodyInternal { get; set; }
        public string SignatureInternal { get; set; }
        public string SubjectExternal { get; set; }
        public string BodyExternal { get; set; }
        public string SignatureExternal { get; set; }
    }
}
