namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person the user may see under a function, with the person's name and numbers.
    /// </summary>
    public partial class fctGetPersonView_Result
    {
        public int? id { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public long? PersonalNo { get; set; }
        public string PersonalNoAlpha { get; set; }
    }
}
