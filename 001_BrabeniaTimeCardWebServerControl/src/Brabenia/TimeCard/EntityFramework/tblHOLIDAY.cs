namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A holiday of a holiday profile. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblHOLIDAY
    {
        public int Id { get; set; }
    }
}
