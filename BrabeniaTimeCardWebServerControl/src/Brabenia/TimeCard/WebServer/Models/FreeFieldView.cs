namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A free field in the list.
    /// </summary>
    public class FreeFieldView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public FreeFieldType Type { get; set; }
        public bool IsActive { get; set; }
        public int OrderNo { get; set; }
    }
}
