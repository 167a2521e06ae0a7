namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A surcharge in a list.
    /// </summary>
    public class SurchargeView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public SurchargeType Type { get; set; }
    }
}
