namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field of the whole installation (free fields of type system_general).
    /// </summary>
    public partial class tblFREEFIELD_INSTALLATION
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public string Value { get; set; }
    }
}
