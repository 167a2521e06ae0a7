namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one person.
    /// </summary>
    public partial class tblFREEFIELD_PERSON
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refPerson { get; set; }
        public string Value { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
    }
}
