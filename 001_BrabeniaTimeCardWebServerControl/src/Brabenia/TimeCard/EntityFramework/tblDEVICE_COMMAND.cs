namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A command waiting for a terminal. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblDEVICE_COMMAND
    {
        public int Id { get; set; }
    }
}
