namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The operations (Security.Operation bits) a rights profile allows on one function (Security.Function).
    /// </summary>
    public partial class tblUSERPROFILE_RIGHTS
    {
        public int Id { get; set; }
        public int refUserProfile { get; set; }
        public int Function { get; set; }
        public int Operations { get; set; }
    }
}
