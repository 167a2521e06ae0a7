namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An absence (leave, illness, …); eType tells its kind.
    /// </summary>
    public partial class tblABSENCE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
    }
}
