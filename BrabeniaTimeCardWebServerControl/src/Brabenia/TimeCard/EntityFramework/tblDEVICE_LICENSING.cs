namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Whether a device that needs a seat of its own (the TerminalApp) has one.
    /// </summary>
    public partial class tblDEVICE_LICENSING
    {
        public int Id { get; set; }
        public int refDevice { get; set; }
        public bool Licensed { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
