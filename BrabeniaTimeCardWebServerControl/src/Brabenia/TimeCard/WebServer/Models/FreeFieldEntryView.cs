namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The value of a free field for one person or group (Id -1: no value stored).
    /// </summary>
    public class FreeFieldEntryView
    {
        public int Id { get; set; }
        public int FreeFieldId { get; set; }
        public int DataType { get; set; }
        public string Name { get; set; }
        public string Lookup { get; set; }
        public string Value { get; set; }
    }
}
