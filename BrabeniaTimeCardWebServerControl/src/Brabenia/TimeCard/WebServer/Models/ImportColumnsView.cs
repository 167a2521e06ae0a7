namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A column of the uploaded workbook: its letter, its heading and what it holds (ImportColumn).
    /// </summary>
    public class ImportColumnsView
    {
        public int Id { get; set; }
        public string ExcelColumn { get; set; }
        public string Name { get; set; }
        public int ColumnType { get; set; }
    }
}
