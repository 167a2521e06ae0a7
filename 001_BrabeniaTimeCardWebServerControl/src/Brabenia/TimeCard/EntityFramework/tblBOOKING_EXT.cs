namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Further data of a booking. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblBOOKING_EXT
    {
        public int Id { get; set; }
    }
}
