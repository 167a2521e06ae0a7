namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A supervisor level of a time-recording profile or an application group: a department
    /// (eType 1) or group (2) whose leaders decide, or a person (3); ValidationQueueNo orders the levels.
    /// </summary>
    public partial class tblSUPERVISOR
    {
        public int Id { get; set; }
        public int? refTrecProfile { get; set; }
        public int? refApplGroup { get; set; }
        public int? refGroup { get; set; }
        public int? refPerson { get; set; }
        public int eType { get; set; }
        public short ValidationQueueNo { get; set; }
        public bool GlobalValidation { get; set; }

        public virtual tblGROUP tblGROUP { get; set; }
        public virtual tblTREC_PROFILE tblTREC_PROFILE { get; set; }
        public virtual tblPERSON tblPERSON { get; set; }
    }
}
