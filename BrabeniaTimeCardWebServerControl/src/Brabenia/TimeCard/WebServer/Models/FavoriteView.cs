namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A tile of the homepage or an entry of the menu. State: 0 not placed, 1 main list,
    /// 2 extended, 3 settings.
    /// </summary>
    public class FavoriteView
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
        public string Tooltip { get; set; }
        public int Category { get; set; }
        public int State { get; set; }
        public int Badge { get; set; }
        public string Info { get; set; }
    }
}
