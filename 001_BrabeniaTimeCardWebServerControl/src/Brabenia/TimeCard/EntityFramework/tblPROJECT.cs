namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A project. The hub names the type; its table comes with the pages that keep it.
    /// </summary>
    public partial class tblPROJECT
    {
        public int Id { get; set; }
    }
}
