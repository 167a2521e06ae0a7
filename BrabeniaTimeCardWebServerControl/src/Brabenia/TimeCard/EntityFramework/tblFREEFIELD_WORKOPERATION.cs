namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one workoperation.
    /// </summary>
    public partial class tblFREEFIELD_WORKOPERATION
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refWorkOperation { get; set; }
        public string Value { get; set; }
    }
}
