namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An employee of the month overview: the calculation template shown for the employee, and the
    /// first day of the month to show (yyyy-MM-dd).
    /// </summary>
    public class EmployeeView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CalculationId { get; set; }
        public string CalculationName { get; set; }
        public string FirstDate { get; set; }
    }
}
