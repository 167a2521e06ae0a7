namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A shift work profile in a list.
    /// </summary>
    public class ShiftWorkProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
