namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A work operation. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblWORK_OPERATIONS
    {
        public int Id { get; set; }
    }
}
