namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A client (Mandant) of the wage accounting that wage export profiles deliver to: its client
    /// and consultant numbers and the access data of the export service.
    /// </summary>
    public partial class tblWAGEEXPORTCLIENT
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ClientNumber { get; set; }
        public string ConsultantNumber { get; set; }
        public string ClientIDExport { get; set; }
        public string ClientSecretExport { get; set; }
        public string EMail { get; set; }
    }
}
