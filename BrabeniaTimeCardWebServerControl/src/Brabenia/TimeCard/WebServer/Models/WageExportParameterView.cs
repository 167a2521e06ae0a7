namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of a wage export profile: the account it exports (ExportAccountTyp 1 an absence, 0 a
    /// calculation; AccountId its Id) and its wage type data. ToCreate, ToChange and ToDelete say
    /// what the page did with the row.
    /// </summary>
    public class WageExportParameterView
    {
        public int Id { get; set; }
        public int ExportAccountTyp { get; set; }
        public int AccountId { get; set; }
        public int ExportTyp { get; set; }
        public int ExportTimeTyp { get; set; }
        public int? Lohnartnummer { get; set; }
        public string Ausfallschluessel { get; set; }
        public int? Bearbeitungsschluessel { get; set; }
        public string Kostenstelle { get; set; }
        public bool InvertExportValue { get; set; }
        public bool ExportLastMonth { get; set; }
        public bool ToChange { get; set; }
        public bool ToDelete { get; set; }
        public bool ToCreate { get; set; }
        public string Description { get; set; }
        public bool OnlyForTestReport { get; set; }
        public int? TestReportSortID { get; set; }
    }
}
