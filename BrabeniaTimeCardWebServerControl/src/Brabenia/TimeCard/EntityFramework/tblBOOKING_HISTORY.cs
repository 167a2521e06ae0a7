namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A former state of a booking. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblBOOKING_HISTORY
    {
        public int Id { get; set; }
    }
}
