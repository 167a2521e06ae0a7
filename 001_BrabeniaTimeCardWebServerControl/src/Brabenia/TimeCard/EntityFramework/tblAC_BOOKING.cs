namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A booking at an access control door. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblAC_BOOKING
    {
        public int Id { get; set; }
    }
}
