namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An output of a calculation template. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblCALCULATION_OUT
    {
        public int Id { get; set; }
    }
}
