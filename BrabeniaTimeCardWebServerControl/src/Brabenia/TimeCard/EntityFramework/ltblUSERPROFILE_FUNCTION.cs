namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The rights a profile holds on one function: select, insert, update, delete, and whether they
    /// cover only the user's own entries or only those of the persons the user leads.
    /// </summary>
    public partial class ltblUSERPROFILE_FUNCTION
    {
        public int Id { get; set; }
        public int refUserProfile { get; set; }
        public int refFunction { get; set; }
        public bool? CanSelect { get; set; }
        public bool? CanInsert { get; set; }
        public bool? CanUpdate { get; set; }
        public bool? CanDelete { get; set; }
        public bool OnlySelfEntries { get; set; }
        public bool OnlyInferiorEntries { get; set; }
    }
}
