namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one group.
    /// </summary>
    public partial class tblFREEFIELD_GROUP
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refGroup { get; set; }
        public string Value { get; set; }

        public virtual tblGROUP tblGROUP { get; set; }
    }
}
