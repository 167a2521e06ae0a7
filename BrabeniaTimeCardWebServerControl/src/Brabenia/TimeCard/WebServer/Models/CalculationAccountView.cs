namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A calculation account of a person; IsDays: kept in days, else in seconds.
    /// </summary>
    public class CalculationAccountView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsDays { get; set; }
    }
}
