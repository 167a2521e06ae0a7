namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A class of calculation templates, with the templates in it.
    /// </summary>
    public class ClassView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int[] CalcIds { get; set; }
        public string CalcNames { get; set; }
    }
}
