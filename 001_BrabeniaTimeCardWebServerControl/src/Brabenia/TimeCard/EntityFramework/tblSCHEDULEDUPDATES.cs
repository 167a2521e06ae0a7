namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An update planned for a terminal. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblSCHEDULEDUPDATES
    {
        public int Id { get; set; }
    }
}
