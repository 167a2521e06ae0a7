namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A function of the program that rights are given for (No: the number of a Security.Function).
    /// </summary>
    public partial class tblFUNCTION
    {
        public int No { get; set; }
        public int LicenceType { get; set; }
        public int UseType { get; set; }
        public int ClassType { get; set; }
    }
}
