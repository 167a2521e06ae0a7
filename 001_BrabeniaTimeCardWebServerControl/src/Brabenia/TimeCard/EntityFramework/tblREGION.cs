namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A region: language and holidays of the persons that belong to it.
    /// </summary>
    public partial class tblREGION
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int LCID { get; set; }
    }
}
