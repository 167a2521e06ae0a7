namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person the user may see under a function.
    /// </summary>
    public partial class fctGetAllowedPerson_Result
    {
        public int? refPerson { get; set; }
    }
}
