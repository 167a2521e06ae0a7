namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A break time. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblBREAKTIME
    {
        public int Id { get; set; }
    }
}
