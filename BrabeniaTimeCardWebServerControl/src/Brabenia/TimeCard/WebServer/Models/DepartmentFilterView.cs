namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The departments a user selected as filter of a module.
    /// </summary>
    public class DepartmentFilterView
    {
        public string Module { get; set; }
        public int[] SelectedDepartments { get; set; }
    }
}
