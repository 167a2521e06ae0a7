namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A free field as its form shows and changes it; OrderNo: insert after the field of that Id.
    /// </summary>
    public class FreeFieldDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public FreeFieldType Type { get; set; }
        public FreeFieldDataType DataType { get; set; }
        public string Lookup { get; set; }
        public bool IsUsed { get; set; }
        public bool IsActive { get; set; }
        public int OrderNo { get; set; }
    }
}
