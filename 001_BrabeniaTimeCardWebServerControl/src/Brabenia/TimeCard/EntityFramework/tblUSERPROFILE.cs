namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A rights profile that users are given.
    /// </summary>
    public partial class tblUSERPROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
