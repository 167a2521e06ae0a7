namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A line of text a device shows, left and right.
    /// </summary>
    public partial class tblDEVICE_DISPLAYLINE
    {
        public int Id { get; set; }
        public int refDevice { get; set; }
        public int LineNo { get; set; }
        public string TextLeft { get; set; }
        public string TextRight { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
