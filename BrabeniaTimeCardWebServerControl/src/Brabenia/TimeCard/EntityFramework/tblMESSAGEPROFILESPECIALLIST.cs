namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A further address that a message profile sends to.
    /// </summary>
    public partial class tblMESSAGEPROFILESPECIALLIST
    {
        public int Id { get; set; }
        public int refMessageProfile { get; set; }
        public string Email { get; set; }
    }
}
