namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An event the HR notifications report (eType: the number the code raises it with).
    /// </summary>
    public partial class tblNOTIFICATION_EVENT
    {
        public int Id { get; set; }
        public int eType { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }
}
