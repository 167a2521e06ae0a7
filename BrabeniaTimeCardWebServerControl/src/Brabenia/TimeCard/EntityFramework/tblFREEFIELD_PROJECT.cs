namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one project.
    /// </summary>
    public partial class tblFREEFIELD_PROJECT
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refProject { get; set; }
        public string Value { get; set; }
    }
}
