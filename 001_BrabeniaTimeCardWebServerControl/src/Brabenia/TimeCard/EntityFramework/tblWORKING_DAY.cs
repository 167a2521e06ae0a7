namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A day of a working profile. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblWORKING_DAY
    {
        public int Id { get; set; }
    }
}
